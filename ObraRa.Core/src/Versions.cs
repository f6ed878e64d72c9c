using System.Reflection;

namespace ObraRa.Core;

public static class Versions
{
    /// <summary>This app's version, as the project file sets it.</summary>
    public static string App { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(Versions).Assembly).GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>
    /// Compares dotted versions number by number ("1.10" after "1.9"); null or empty sorts lowest
    /// and a part that is not a number counts as 0.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return (string.IsNullOrEmpty(a) ? 0 : 1) - (string.IsNullOrEmpty(b) ? 0 : 1);
        var left = a.Split('.');
        var right = b.Split('.');
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var x = i < left.Length && int.TryParse(left[i], out var l) ? l : 0;
            var y = i < right.Length && int.TryParse(right[i], out var r) ? r : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>True when a candidate is set and above the current one; anything beats no version.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        !string.IsNullOrEmpty(candidate) && Compare(candidate, current) > 0;
}
