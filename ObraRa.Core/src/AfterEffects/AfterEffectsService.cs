using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ObraRa.Core.AfterEffects;

/// <summary>
/// Reads and replaces the installed ObraRa panel.
/// </summary>
public static class AfterEffectsService
{
    /// <summary>
    /// The CSXS bundle id.
    /// </summary>
    public const string BundleId = "com.aw.ObraRa";

    /// <summary>The folder the panel is installed as.</summary>
    public const string FolderName = "com.aw.ObraRa.panel";

    /// <summary>The user-level installation.</summary>
    public static string UserFolder => Path.Combine(AppPaths.UserExtensions, FolderName);

    /// <summary>The administrator-level installation.</summary>
    public static string SystemFolder => Path.Combine(AppPaths.SystemExtensions, FolderName);

    /// <summary>The packaged panel shipped with this app, or null if there is none.</summary>
    public static string? BundledPackage
    {
        get
        {
            // With no bundle.json or no file entry, there is no package, and Install refuses to
            // run.
            var file = BundleInfo.Current?.PanelFile;
            if (file == null) return null;
            var path = Path.Combine(AppPaths.Bundled, file);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>What is installed, where, and whether the application is installed and running.</summary>
    public static AfterEffectsStatus LocalStatus()
    {
        var user = ManifestVersion(UserFolder);
        var system = ManifestVersion(SystemFolder);

        var legacyFolders = LegacyFolders().ToList();
        // Of several legacy copies, the highest version by Versions.Compare is reported; copies
        // without a readable version are dropped.
        var legacyVersion = legacyFolders
            .Select(folder => (folder, version: ManifestVersion(folder)))
            .Where(item => item.version != null)
            .OrderByDescending(item => item.version, Comparer<string?>.Create((a, b) => Versions.Compare(a, b)))
            .FirstOrDefault();

        return new AfterEffectsStatus
        {
            AppInstalled = FindInstalls().Any(),
            AppRunning = IsRunning(),
            InstalledVersion = user ?? system ?? legacyVersion.version,
            InstalledFolder = user != null ? UserFolder : system != null ? SystemFolder : legacyVersion.folder,
            LegacyCopies = legacyFolders,
            IsDeveloperCopy = user != null && Directory.Exists(Path.Combine(UserFolder, ".git")),
            SystemWideVersion = system,
            BundledVersion = BundledPackage == null ? null : BundleInfo.Current?.PanelVersion,
        };
    }

    /// <summary>After Effects installations (there can be more than one).</summary>
    public static IEnumerable<string> FindInstalls()
    {
        string[] roots = OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adobe")]
            : ["/Applications"];

        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var folder in Directory.EnumerateDirectories(root, "Adobe After Effects*")) yield return folder;
        }
    }

    /// <summary>Whether After Effects is running.</summary>
    public static bool IsRunning() =>
        (OperatingSystem.IsWindows() ? new[] { "AfterFX" } : ["After Effects"])
        .Any(name => Process.GetProcessesByName(name).Length > 0);

    /// <summary>Installations left behind under earlier folder names.</summary>
    public static IEnumerable<string> LegacyFolders() => LegacyFolders([AppPaths.UserExtensions, AppPaths.SystemExtensions]);

    /// <summary>
    /// Installations left behind under earlier folder names, judged by the ObraRa bundle id inside
    /// them rather than by the folder name, so another extension there is left alone.
    /// </summary>
    public static IEnumerable<string> LegacyFolders(IEnumerable<string> roots)
    {
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                // The current folder name is skipped so the live install is never counted as
                // legacy.
                if (string.Equals(Path.GetFileName(folder), FolderName, StringComparison.OrdinalIgnoreCase)) continue;
                if (ManifestVersion(folder) != null) yield return folder;
            }
        }
    }

    /// <summary>
    /// The installed bundle version, or null if the folder holds something else.
    /// Matched with a pattern so the check needs nothing beyond .NET.
    /// </summary>
    public static string? ManifestVersion(string folder, string bundleId = BundleId)
    {
        var manifest = Path.Combine(folder, "CSXS", "manifest.xml");
        if (!File.Exists(manifest)) return null;
        var text = File.ReadAllText(manifest);
        // Only a manifest naming this exact bundle id counts, so other extensions in the same root
        // return null.
        if (!text.Contains($"ExtensionBundleId=\"{bundleId}\"")) return null;
        // Takes the first ExtensionBundleVersion attribute in the file; a manifest declaring
        // several bundles would report only the first.
        var match = Regex.Match(text, "ExtensionBundleVersion=\"([^\"]+)\"");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Installs the bundled panel as the user's copy.
    /// </summary>
    /// <remarks>
    /// Unpacks to a temporary folder and checks the result before the old copy is moved aside.
    /// Legacy copies and a system-wide one are moved aside only once the new one is in place.
    /// </remarks>
    public static InstallResult Install()
    {
        var package = BundledPackage
            ?? throw new AfterEffectsException("This ObraRa app contains no After Effects package.");
        if (Directory.Exists(Path.Combine(UserFolder, ".git")))
            throw new AfterEffectsException("A developer copy (Git) is installed. ObraRa never overwrites it.");

        var staging = Path.Combine(Path.GetTempPath(), "ObraRa-install-" + Guid.NewGuid().ToString("N"));
        var unpacked = Path.Combine(staging, FolderName);
        try
        {
            ZipFile.ExtractToDirectory(package, unpacked);
            // The package is checked before anything installed is touched, so a wrong or broken
            // package leaves the current copy as it was.
            if (ManifestVersion(unpacked) == null) throw new AfterEffectsException("The bundled package is not ObraRa.");

            Directory.CreateDirectory(AppPaths.UserExtensions);
            // The old user copy is moved aside rather than deleted, so it can still be got back if
            // the new one turns out bad.
            if (Directory.Exists(UserFolder)) RecycleBin.Remove(UserFolder);
            Directory.Move(unpacked, UserFolder);

            var leftovers = new List<string>();
            // Legacy folders are listed only after the move, and the new copy sits under
            // FolderName, which LegacyFolders skips, so the fresh install is never removed here.
            var old = LegacyFolders().ToList();
            if (Directory.Exists(SystemFolder)) old.Add(SystemFolder);
            foreach (var folder in old)
            {
                // A copy that cannot be moved (locked, or a system folder needing rights) does not
                // fail the install; it is reported in Leftovers instead.
                try { RecycleBin.Remove(folder); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { leftovers.Add(folder); }
            }
            // The version is read back from the installed folder; an empty string means the
            // manifest could not be read after the move.
            return new InstallResult(ManifestVersion(UserFolder) ?? "", leftovers);
        }
        catch (InvalidDataException e) { throw new AfterEffectsException($"The package could not be unpacked ({e.Message})."); }
        finally
        {
            // Cleanup failure is ignored so it cannot hide the install's own result or exception.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { }
        }
    }

    /// <summary>What the After Effects updater hands over.</summary>
    /// <param name="Version">The installed bundle version.</param>
    /// <param name="Leftovers">Copies that could not be moved aside.</param>
    public sealed record InstallResult(string Version, IReadOnlyList<string> Leftovers);
}

/// <summary>
/// Moves a folder to the Recycle Bin.
/// </summary>
/// <remarks>
/// Where the Recycle Bin cannot take it, the folder is moved to a dated copy under the
/// application support folder instead.
/// </remarks>
public static class RecycleBin
{
    public static void Remove(string path)
    {
        // Off Windows, or when the shell move fails, the folder falls back to the dated backup
        // below.
        if (OperatingSystem.IsWindows() && MoveToRecycleBin(path)) return;

        var backups = Path.Combine(AppPaths.Support, "Backups");
        Directory.CreateDirectory(backups);
        // The timestamp has second resolution, and the user copy and the system-wide copy share
        // one name, so a backup name already taken gets a number.
        var backup = Path.Combine(backups, $"{Path.GetFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmss}");
        var target = backup;
        for (var n = 2; Path.Exists(target); n++) target = $"{backup}-{n}";
        Directory.Move(path, target);
    }

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_SILENT = 0x0004;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    private static bool MoveToRecycleBin(string path)
    {
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(path) + "\0\0", // double-null terminated
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT,
        };
        // A zero return alone is not trusted; the folder must also be gone before the move counts
        // as done.
        return SHFileOperation(ref operation) == 0 && !operation.fAnyOperationsAborted && !Directory.Exists(path);
    }
}
