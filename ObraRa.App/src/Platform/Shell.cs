using System.ComponentModel;
using System.Diagnostics;

namespace ObraRa.App.Platform;

/// <summary>Hands files, folders and addresses to the system's own handler.</summary>
public static class Shell
{
    /// <summary>Opens a file, folder or address as a double click would.</summary>
    public static void Open(string target) => Start(OperatingSystem.IsWindows()
        ? new ProcessStartInfo(target) { UseShellExecute = true }
        : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [target]));

    /// <summary>Shows a file or folder in the file manager; Linux has no common way to select it, so its folder opens.</summary>
    public static void Reveal(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\""));
        }
        else if (OperatingSystem.IsMacOS())
        {
            Start(new ProcessStartInfo("open", ["-R", path]));
        }
        else
        {
            Open(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path);
        }
    }

    // A missing handler (no xdg-open, say) must not take the app down over a click.
    private static void Start(ProcessStartInfo info)
    {
        try { Process.Start(info)?.Dispose(); }
        catch (Win32Exception) { }
    }
}
