using System.Diagnostics;
using System.Security.Cryptography;
using ObraRa.Core;

namespace ObraRa.App.Platform;

/// <summary>
/// Finds a newer build in the service's update feed, downloads and checks it, and hands it to its
/// installer. The feed, <c>{service}updates/latest.json</c>, is <c>{version, url, sha256}</c>; a
/// relative url is read against the feed's address.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string Folder => Path.Combine(AppPaths.Support, "Updates");

    private string? installer;

    /// <summary>
    /// An installed release on Windows or Linux whose folder this user may write to. A debug build
    /// (dotnet run, the IDE) never replaces itself; neither does macOS, where a signed app bundle
    /// is replaced by downloading it again.
    /// </summary>
    public bool CanUpdate { get; } = Installed();

    public DateTimeOffset? LastCheck { get; private set; }
    public string? PendingVersion { get; private set; }
    public string? LastError { get; private set; }

    private static bool Installed()
    {
#if DEBUG
        return false;
#else
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
        {
            return false;
        }
        try
        {
            var probe = Path.Combine(AppContext.BaseDirectory, ".update-probe");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
#endif
    }

    /// <summary>True when a newer build was downloaded and matches its checksum.</summary>
    public async Task<bool> CheckAndDownload()
    {
        LastError = null;
        try
        {
            var feed = new Uri(AppPaths.Service, "updates/latest.json");
            var latest = Json.ParseObject(await Http.GetByteArrayAsync(feed));
            var version = Json.Str(latest, "version");
            if (!Versions.IsNewer(version, Versions.App))
            {
                return false;
            }
            if (Json.Str(latest, "url") is not { } url || Json.Str(latest, "sha256") is not { } sha256)
            {
                LastError = "The update feed names no file or checksum.";
                return false;
            }
            var source = new Uri(feed, url);
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, Path.GetFileName(source.LocalPath));
            await using (var body = await Http.GetStreamAsync(source))
            await using (var output = File.Create(file))
            {
                await body.CopyToAsync(output);
            }
            string hash;
            await using (var written = File.OpenRead(file))
            {
                hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(written));
            }
            if (!hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                LastError = "The downloaded update was damaged. It was deleted and is fetched again next time.";
                return false;
            }
            installer = file;
            PendingVersion = version;
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            LastError = e.Message;
            return false;
        }
        finally
        {
            LastCheck = DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// Starts the downloaded installer without questions, then quits so it can replace the app.
    /// With relaunch, the app is started again once the installer has finished.
    /// </summary>
    public void InstallNow(bool relaunch, Action quit)
    {
        if (installer is null)
        {
            return;
        }
        var app = Environment.ProcessPath ?? "";
        ProcessStartInfo start;
        if (OperatingSystem.IsWindows())
        {
            // Inno Setup's unattended switches; cmd waits for the installer before it starts the app.
            var run = $"\"{installer}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + (relaunch ? $" & start \"\" \"{app}\"" : "");
            start = new ProcessStartInfo("cmd.exe", $"/s /c \"{run}\"") { CreateNoWindow = true };
        }
        else
        {
            File.SetUnixFileMode(installer, File.GetUnixFileMode(installer) | UnixFileMode.UserExecute);
            start = new ProcessStartInfo("/bin/sh", ["-c", relaunch ? "\"$0\"; exec \"$1\"" : "exec \"$0\"", installer, app]);
        }
        Process.Start(start)?.Dispose();
        quit();
    }
}
