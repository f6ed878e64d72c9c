using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ObraRa.Core.AfterEffects;

namespace ObraRa.Core.AI;

/// <summary>The Node.js runtime ObraRa brings along.</summary>
public static class NodeRuntime
{
    /// <summary>The newest 24.x release, tracked rather than pinned: what is installed is what
    /// nodejs.org currently recommends, checksummed against that same publication.</summary>
    public const string Line = "latest-v24.x";

    /// <summary>
    /// The trailing slash matters: without it, new Uri(Base, "SHASUMS256.txt") would replace the
    /// last path segment instead of resolving inside this folder.
    /// </summary>
    private static readonly Uri Base = new($"https://nodejs.org/dist/{Line}/");

    /// <summary>The directory holding <c>node/bin/node</c> (macOS, Linux) or <c>node/node.exe</c>
    /// (Windows). Overridable through the OBRARA_RUNTIME_DIR environment variable.</summary>
    public static string Folder =>
        Environment.GetEnvironmentVariable("OBRARA_RUNTIME_DIR") is { Length: > 0 } over
            ? over
            : Path.Combine(AppPaths.Support, "Runtime");

    /// <summary>Where the Node.js binary lives once installed.</summary>
    public static string Binary =>
        OperatingSystem.IsWindows()
            ? Path.Combine(Folder, "node", "node.exe")
            : Path.Combine(Folder, "node", "bin", "node");

    /// <summary>The Node.js binary ObraRa installed, or null when it has not been set up yet.</summary>
    public static string? Installed => File.Exists(Binary) ? Binary : null;

    /// <summary>The build that will run on this machine — Node ships separate trees per CPU architecture.</summary>
    public static string Platform =>
        (OperatingSystem.IsWindows(),
            RuntimeInformation.OSArchitecture == Architecture.Arm64) switch
        {
            (true, false) => "win-x64",
            (true, true) => "win-arm64",
            (false, var arm) when OperatingSystem.IsMacOS() =>
                arm ? "darwin-arm64" : "darwin-x64",
            (false, var arm) => arm ? "linux-arm64" : "linux-x64",
        };

    /// <summary>The archive the platform downloads: a zip on Windows, a tarball everywhere else.</summary>
    public static string Archive => OperatingSystem.IsWindows() ? ".zip" : ".tar.xz";

    /// <summary>The release file and its checksum for this machine, taken from nodejs.org's own
    /// manifest so the published checksum is the authority and there is no second list here to
    /// drift out of date.</summary>
    public static (string Sha256, string File)? Pick(string sums, string platform, string archive)
    {
        // For example, "darwin-arm64" and ".tar.xz" give "-darwin-arm64.tar.xz", which matches
        // only the archive for that platform and format.
        var suffix = "-" + platform + archive;
        foreach (var line in sums.Split('\n'))
        {
            var entry = line.Trim();
            // Only lines that name a node-v file and end in this platform's suffix are considered.
            // The first acceptable one wins.
            if (!entry.EndsWith(suffix, StringComparison.Ordinal) || !entry.Contains("node-v", StringComparison.Ordinal))
                continue;
            var parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // An accepted line has exactly two fields: a 64-character SHA-256 and the file name.
            // The sum is lowercased so it compares equal to the digest computed in Install.
            if (parts.Length == 2 && parts[0].Length == 64)
                return (parts[0].ToLowerInvariant(), parts[1]);
        }
        // Null when nothing matches, for example on an empty manifest. Install turns this into a
        // user-facing error.
        return null;
    }

    /// <summary>Downloads Node.js, checks it against the publisher's checksum and unpacks it where
    /// <see cref="Installed"/> finds it. An existing install is reused.</summary>
    public static async Task<string> Install(HttpClient? client = null)
    {
        if (Installed is { } already) return already;
        // Only a client created here is disposed in the outer finally. A caller's client stays
        // open.
        var http = client ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        try
        {
            string sums;
            try { sums = await http.GetStringAsync(new Uri(Base, "SHASUMS256.txt")).ConfigureAwait(false); }
            catch (HttpRequestException) { throw new AfterEffectsException("The Node.js download could not be found. Check your internet connection and connect again."); }
            var pick = Pick(sums, Platform, Archive)
                ?? throw new AfterEffectsException("The Node.js download could not be found. Check your internet connection and connect again.");

            // A unique folder per run keeps parallel installs from sharing files. It lies inside
            // Folder, as Directory.Move cannot cross to another volume (a memory-backed temp
            // folder, say), and is removed in the finally whatever happens.
            var work = Path.Combine(Folder, "ObraRa-node-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var download = Path.Combine(work, pick.File);
                try
                {
                    await using var source = await http.GetStreamAsync(new Uri(Base, pick.File)).ConfigureAwait(false);
                    await using var file = File.Create(download);
                    await source.CopyToAsync(file).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    throw new AfterEffectsException("The Node.js download stopped. Check your internet connection and connect again.");
                }

                await using (var file = File.OpenRead(download))
                {
                    // Convert.ToHexString yields uppercase, so it is lowered to match the sum from
                    // Pick.
                    var digest = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false)).ToLowerInvariant();
                    if (digest != pick.Sha256)
                        throw new AfterEffectsException("The Node.js download was damaged. Connect again to retry.");
                }

                // Unpack into a staging folder and only then swap it in, so a half-written
                // Node.js directory is never visible at the destination.
                var staged = Path.Combine(work, "node");
                Unpack(download, pick.File, staged);
                var destination = Path.Combine(Folder, "node");
                Directory.CreateDirectory(Folder);
                // Directory.Move fails if the target exists. This is reached only when no binary
                // was found, such as a leftover partial folder.
                if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
                Directory.Move(staged, destination);
            }
            finally { try { Directory.Delete(work, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
            // Checked again because the moved tree might still lack the binary at the expected
            // path.
            return Installed ?? throw new AfterEffectsException("Node.js could not be unpacked (node binary missing).");
        }
        finally
        {
            if (client is null) http.Dispose();
        }
    }

    /// <summary>
    /// Expects a name ending in ".zip" or ".tar.xz". Any other name makes the slicing strip the
    /// wrong length.
    /// </summary>
    private static void Unpack(string archive, string name, string staged)
    {
        // The top folder is the release name without its archive extension.
        var top = name.EndsWith(".zip", StringComparison.Ordinal)
            ? name[..^".zip".Length] : name[..^".tar.xz".Length];
        if (archive.EndsWith(".zip", StringComparison.Ordinal))
        {
            // Only node.exe and the licence are taken from the Windows zip.
            Directory.CreateDirectory(staged);
            using var zip = ZipFile.OpenRead(archive);
            foreach (var part in new[] { "node.exe", "LICENSE" })
                (zip.GetEntry(top + "/" + part)
                    ?? throw new AfterEffectsException($"Node.js could not be unpacked ({part} missing)."))
                    .ExtractToFile(Path.Combine(staged, part));
        }
        else
        {
            // Only the node binary and the licence are extracted, with the system tar.
            var dir = Path.GetDirectoryName(archive)!;
            // tar unpacks into the work folder as "{top}/…". Passing -J requires the system tar to
            // handle xz.
            using var tar = Process.Start(new ProcessStartInfo("/usr/bin/tar")
            {
                ArgumentList = { "-xJf", archive, "-C", dir, $"{top}/bin/node", $"{top}/LICENSE" },
                RedirectStandardError = true, UseShellExecute = false,
            }) ?? throw new AfterEffectsException("Node.js could not be unpacked (tar did not start).");
            // stderr is drained before waiting, so a full pipe cannot stall tar and block
            // WaitForExit forever.
            var error = tar.StandardError.ReadToEnd();
            tar.WaitForExit();
            if (tar.ExitCode != 0)
                throw new AfterEffectsException($"Node.js could not be unpacked ({error.Trim()}).");
            // The release folder becomes work/node, the staged path Install moves into place.
            Directory.Move(Path.Combine(dir, top), staged);
        }
    }
}
