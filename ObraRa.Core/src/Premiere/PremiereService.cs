using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.AI;

namespace ObraRa.Core.Premiere;

/// <summary>A Premiere step that failed; the message is shown to the user as is.</summary>
public sealed class PremiereException(string message) : Exception(message);

/// <summary>
/// Installs ObraRa's Premiere plugin (UXP) and QE extension (CEP), runs the hub the panel checks
/// in with, and keeps the plugin's local key.
/// </summary>
public static class PremiereService
{
    /// <summary>The `id` in the plugin package's manifest.json.</summary>
    public const string PluginId = "com.aw.ObraRa.premiere";

    /// <summary>The QE extension's CSXS bundle id, also the folder it is installed as.</summary>
    public const string QeBundleId = "com.aw.ObraRa.qe";

    /// <summary>Fixed, so the panel finds the hub without reading a file; server.js listens on it.</summary>
    public const int HubPort = 47616;

    /// <summary>
    /// Adobe's per-user folder; on macOS it is not where .NET puts ApplicationData. DoNotVerify, or a
    /// missing application data folder would give "" and a path relative to the working folder.
    /// </summary>
    private static string AdobeData => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Adobe")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Adobe");

    private static string ExternalPlugins => Path.Combine(AdobeData, "UXP", "Plugins", "External");

    /// <summary>Premiere's plugin list: a plugin that is not in it is not loaded, whatever is on disk.</summary>
    private static string PluginList => Path.Combine(AdobeData, "UXP", "PluginsInfo", "v1", "PPRO.json");

    private static string QeFolder => Path.Combine(AppPaths.UserExtensions, QeBundleId);

    /// <summary>Where the plugin reads its local key: one line, the key as SaveKey checked it.</summary>
    private static string KeyFile => Path.Combine(AppPaths.Support, "premiere-key.txt");

    private static readonly Lock Gate = new();
    private static Process? hub;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    public static bool Shipped => Bundled(BundleInfo.Current?.PremiereFile) != null;

    /// <summary>Why the last SaveKey refused, in words for the user.</summary>
    public static string? LastNotice { get; private set; }

    public static bool AppInstalled()
    {
        string root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adobe")
            : "/Applications";
        return Directory.Exists(root) && Directory.EnumerateDirectories(root, "Adobe Premiere Pro*").Any();
    }

    public static bool AppRunning() => Process.GetProcessesByName("Adobe Premiere Pro").Length > 0;

    public static string? QeVersion() => AfterEffectsService.ManifestVersion(QeFolder, QeBundleId);

    /// <summary>
    /// The version Premiere's list registers for the plugin; NeedsRepair when a copy is on disk but
    /// the list lost it (something rewrote the list).
    /// </summary>
    public static Task<(string? Version, bool NeedsRepair)> PluginState()
    {
        var entry = Entries(Json.ReadObject(PluginList)).FirstOrDefault(p => Json.Str(p, "pluginId") == PluginId);
        if (entry != null) return Task.FromResult<(string?, bool)>((Json.Str(entry, "version"), false));
        var onDisk = Directory.Exists(ExternalPlugins) && Directory.EnumerateDirectories(ExternalPlugins, PluginId + "_*").Any();
        return Task.FromResult<(string?, bool)>((null, onDisk));
    }

    /// <summary>
    /// Unpacks both packages to a temporary folder and checks them before anything installed is
    /// touched, so a wrong or broken package leaves the current copies as they were.
    /// </summary>
    public static Task Install()
    {
        var bundle = BundleInfo.Current;
        var plugin = Bundled(bundle?.PremiereFile)
            ?? throw new PremiereException("This ObraRa app contains no Premiere plugin.");
        var qe = Bundled(bundle?.PremiereQeFile)
            ?? throw new PremiereException("This ObraRa app contains no QE extension for Premiere.");

        var staging = Path.Combine(Path.GetTempPath(), "ObraRa-install-" + Guid.NewGuid().ToString("N"));
        var unpackedPlugin = Path.Combine(staging, "plugin");
        var unpackedQe = Path.Combine(staging, "qe");
        try
        {
            ZipFile.ExtractToDirectory(plugin, unpackedPlugin);
            ZipFile.ExtractToDirectory(qe, unpackedQe);
            var manifest = Json.ReadObject(Path.Combine(unpackedPlugin, "manifest.json"));
            var version = Json.Str(manifest, "version");
            if (Json.Str(manifest, "id") != PluginId || string.IsNullOrEmpty(version))
                throw new PremiereException("The bundled Premiere plugin is not ObraRa.");
            if (AfterEffectsService.ManifestVersion(unpackedQe, QeBundleId) == null)
                throw new PremiereException("The bundled QE extension is not ObraRa's.");

            // Older versions go, or Premiere's folder would hold a copy the list no longer names.
            Directory.CreateDirectory(ExternalPlugins);
            foreach (var old in Directory.EnumerateDirectories(ExternalPlugins, PluginId + "_*").ToList())
                Directory.Delete(old, true);
            var target = Path.Combine(ExternalPlugins, $"{PluginId}_{version}");
            Directory.Move(unpackedPlugin, target);
            Register(Json.Str(manifest, "name") ?? "ObraRa", version, target);

            Directory.CreateDirectory(AppPaths.UserExtensions);
            if (Directory.Exists(QeFolder)) Directory.Delete(QeFolder, true);
            Directory.Move(unpackedQe, QeFolder);
            return Task.CompletedTask;
        }
        catch (InvalidDataException e) { throw new PremiereException($"The Premiere package could not be unpacked ({e.Message})."); }
        finally
        {
            // Cleanup failure is ignored so it cannot hide the install's own result or exception.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { }
        }
    }

    /// <summary>Replaces ObraRa's entry in Premiere's plugin list; other plugins' entries stay.</summary>
    private static void Register(string name, string version, string folder)
    {
        var list = Json.ReadObject(PluginList) ?? [];
        var plugins = new JsonArray(Entries(list).Where(p => Json.Str(p, "pluginId") != PluginId)
            .Select(p => Json.Copy(p)).ToArray());
        plugins.Add(new JsonObject
        {
            ["pluginId"] = PluginId, ["status"] = "enabled", ["name"] = name, ["version"] = version, ["path"] = folder,
        });
        list["plugins"] = plugins;
        Directory.CreateDirectory(Path.GetDirectoryName(PluginList)!);
        File.WriteAllText(PluginList, list.ToJsonString(Json.Pretty));
    }

    private static IEnumerable<JsonObject> Entries(JsonObject? list) => Json.Arr(list, "plugins")?.OfType<JsonObject>() ?? [];

    /// <summary>A file named in bundle.json, or null when it is not named or not there.</summary>
    private static string? Bundled(string? file) =>
        file != null && File.Exists(Path.Combine(AppPaths.Bundled, file)) ? Path.Combine(AppPaths.Bundled, file) : null;

    /// <summary>
    /// Starts the bundle's Premiere server on HubPort unless ours still runs. Without Node or a
    /// server file nothing starts: the panel then shows as not linked.
    /// </summary>
    public static Task EnsureHub()
    {
        lock (Gate)
        {
            if (hub is { HasExited: false }) return Task.CompletedTask;
            hub?.Dispose();
            hub = null;
            var node = AISetup.Node();
            var server = Bundled(BundleInfo.Current?.PremiereServer);
            if (node == null || server == null) return Task.CompletedTask;
            // The server ends by itself once this process is gone, so a crash leaves no hub on the port.
            hub = Process.Start(new ProcessStartInfo(node) { ArgumentList = { server, HubPort.ToString() }, CreateNoWindow = true });
        }
        return Task.CompletedTask;
    }

    public static void StopHub()
    {
        lock (Gate)
        {
            if (hub == null) return;
            try
            {
                hub.Kill();
                // Waited for, so a hub started right after (as Install does) finds the port free.
                hub.WaitForExit(3000);
            }
            catch (InvalidOperationException) { }
            hub.Dispose();
            hub = null;
        }
    }

    /// <summary>Seconds since the panel last checked in with our hub; null with no hub or no check-in.</summary>
    public static async Task<double?> PanelSeen()
    {
        lock (Gate)
        {
            if (hub is not { HasExited: false }) return null;
        }
        try
        {
            var answer = await Http.GetByteArrayAsync($"http://127.0.0.1:{HubPort}/panel").ConfigureAwait(false);
            return Json.Num(Json.ParseObject(answer), "seconds");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>
    /// Saves a key that the publisher signed. A key is `base64url(payload).base64url(signature)`:
    /// ECDSA P-256 with SHA-256 over the payload's bytes, the signature as r and s (64 bytes, IEEE
    /// P1363), checked against <paramref name="publicKeyPem"/>.
    /// </summary>
    public static Task<bool> SaveKey(string key, string publicKeyPem)
    {
        key = key.Trim();
        var parts = key.Split('.');
        byte[]? payload = null, signature = null;
        try
        {
            if (parts.Length == 2) (payload, signature) = (Base64Url.DecodeFromChars(parts[0]), Base64Url.DecodeFromChars(parts[1]));
        }
        catch (FormatException) { }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        LastNotice = payload is not { Length: > 0 } || signature == null
            ? "That is not an ObraRa for Premiere key. Paste the whole key: two parts joined by a dot."
            : !ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                ? "This key was not issued for ObraRa for Premiere: its signature does not match."
                : null;
        if (LastNotice != null) return Task.FromResult(false);
        AppPaths.EnsureSupport();
        File.WriteAllText(KeyFile, key);
        return Task.FromResult(true);
    }

    public static bool KeySaved() => File.Exists(KeyFile);

    public static void RemoveKey()
    {
        // File.Delete throws when the folder itself is missing, as before the first save.
        if (File.Exists(KeyFile)) File.Delete(KeyFile);
    }
}
