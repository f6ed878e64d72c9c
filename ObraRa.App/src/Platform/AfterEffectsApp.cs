using ObraRa.Core;
using ObraRa.Core.AfterEffects;

namespace ObraRa.App.Platform;

public static class AfterEffectsApp
{
    /// <summary>Starts the newest After Effects installed.</summary>
    public static void Open()
    {
        // Install folders end in their year ("Adobe After Effects 2025"), which orders them.
        var newest = AfterEffectsService.FindInstalls()
            .OrderBy(folder => folder.Split(' ')[^1], Comparer<string>.Create(Versions.Compare))
            .LastOrDefault();
        if (newest is not null)
        {
            Shell.Open(OperatingSystem.IsWindows()
                ? Path.Combine(newest, "Support Files", "AfterFX.exe")
                : Path.Combine(newest, Path.GetFileName(newest) + ".app"));
        }
    }
}
