using System.Diagnostics;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;

namespace ObraRa.App.Platform;

/// <summary>The ObraRa Agent plugin files Figma imports from disk, and the Figma desktop app itself.</summary>
public static class FigmaPlugin
{
    private static string LocalFolder => Path.Combine(AppPaths.Support, "FigmaPlugin");

    // Beside the copy rather than inside it, so the plugin folder holds exactly what the bundle had.
    private static string LocalVersionFile => Path.Combine(AppPaths.Support, "figma-plugin-version.txt");

    public static string? BundledFolder => BundleInfo.Current?.FigmaFolder is { } name
        && Path.Combine(AppPaths.Bundled, name) is var folder && Directory.Exists(folder) ? folder : null;

    public static int? BundledVersion => BundleInfo.Current?.FigmaVersion;

    public static string LocalManifest => Path.Combine(LocalFolder, "manifest.json");

    /// <summary>The bundle version the local copy was made from; null while there is no copy.</summary>
    public static int? LocalVersion => File.Exists(LocalManifest) && File.Exists(LocalVersionFile)
        && int.TryParse(File.ReadAllText(LocalVersionFile), out var version) ? version : null;

    /// <summary>Only a copy that exists is kept current; making the first one is the user's click.</summary>
    public static bool LocalUpdateAvailable => LocalVersion is { } local && BundledVersion > local && BundledFolder is not null;

    /// <summary>Replaces the local copy with the bundled plugin and returns its manifest path.</summary>
    public static string InstallLocally()
    {
        var source = BundledFolder ?? throw new InvalidOperationException(
            "This copy of ObraRa is missing its Figma plugin files. Download ObraRa again from plugin-suite.example.");
        // Replaced whole, so a file a newer plugin dropped does not linger from the old one.
        if (Directory.Exists(LocalFolder))
        {
            Directory.Delete(LocalFolder, true);
        }
        CopyFolder(source, LocalFolder);
        File.WriteAllText(LocalVersionFile, (BundledVersion ?? 0).ToString());
        return LocalManifest;
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
        foreach (var folder in Directory.EnumerateDirectories(from))
        {
            CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }

    // Figma installs per user on Windows and into Applications on macOS; it ships no Linux app.
    private static string? AppFolder => (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Figma")
            : OperatingSystem.IsMacOS() ? "/Applications/Figma.app" : null)
        is { } folder && Directory.Exists(folder) ? folder : null;

    public static bool FigmaInstalled => AppFolder is not null;

    public static bool FigmaRunning => Process.GetProcessesByName("Figma").Length > 0;

    public static void OpenFigma()
    {
        if (AppFolder is { } folder)
        {
            Shell.Open(OperatingSystem.IsWindows() ? Path.Combine(folder, "Figma.exe") : folder);
        }
    }
}
