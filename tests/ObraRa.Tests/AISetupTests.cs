using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.AI;

namespace ObraRa.Tests;

/// <summary>
/// xUnit makes a new instance for each test and disposes it afterwards, so each test starts from
/// the constructor's PATH and panel folder.
/// </summary>
public sealed class AISetupTests : IDisposable
{
    private static readonly string Home = TestHome.Root;
    private readonly string bin = Path.Combine(Home, "ai-bin");
    // A backslash, as in every Windows path, has to survive TOML's quoting.
    private readonly string panel = Path.Combine(Home, "ai\\panel");
    /// <summary>
    /// Kept so Dispose can restore it. It is null when PATH was unset, and setting null then
    /// removes the variable again.
    /// </summary>
    private readonly string? path = Environment.GetEnvironmentVariable("PATH");
    private readonly AfterEffectsStatus installed;
    /// <summary>
    /// A status with no installed version, used where AISetup must report the panel as missing.
    /// </summary>
    private static readonly AfterEffectsStatus NoPanel = new();

    public AISetupTests()
    {
        // PATH holds only a stand-in node, so neither a real claude/codex nor a download is reached.
        Directory.CreateDirectory(bin);
        // Left empty: these tests only need a file of that name to exist on PATH.
        File.WriteAllText(Path.Combine(bin, OperatingSystem.IsWindows() ? "node.exe" : "node"), "");
        Environment.SetEnvironmentVariable("PATH", bin);
        Directory.CreateDirectory(Path.Combine(panel, "mcp"));
        File.WriteAllText(Path.Combine(panel, "mcp", "obrara-tools.js"), "");
        // Points at the panel folder above, whose mcp folder holds the tools script that Connect
        // expects.
        installed = new AfterEffectsStatus { InstalledVersion = "1.0.0", InstalledFolder = panel };
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", path);
        foreach (var dir in new[] { bin, panel, Path.Combine(Home, ".claude"), Path.Combine(Home, ".codex"),
                     Path.Combine(Home, ".config", "Claude"), Path.Combine(Home, "Applications") })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        // File.Delete does nothing when the file is absent, so tests that never wrote it still
        // dispose cleanly.
        File.Delete(Path.Combine(Home, ".claude.json"));
    }

    private static string Codex => Path.Combine(Home, ".codex", "config.toml");
    private static string Claude => Path.Combine(Home, ".claude.json");

    [Fact]
    public void LinkReadsWhatIsOnTheComputer()
    {
        // At this point PATH holds only node and no .codex folder exists, so both engines read as
        // NotInstalled.
        Assert.Equal(AILink.NotInstalled, AISetup.Link(AIEngine.Claude, installed));
        Assert.Equal(AILink.NotInstalled, AISetup.Link(AIEngine.Codex, installed));

        // The desktop app's folder differs per system; Windows' lies outside the test home.
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(OperatingSystem.IsMacOS()
                ? Path.Combine(Home, "Applications", "Claude.app") : Path.Combine(Home, ".config", "Claude"));
            Assert.Equal(AILink.AppNotOpened, AISetup.Link(AIEngine.Claude, installed));
            Assert.Equal(AILink.NotInstalled, AISetup.Link(AIEngine.Codex, installed));
        }

        // Claude Code found on PATH, Codex by its home folder.
        File.WriteAllText(Path.Combine(bin, OperatingSystem.IsWindows() ? "claude.exe" : "claude"), "");
        Directory.CreateDirectory(Path.Combine(Home, ".codex"));
        // Once both tools are found, the panel decides the state: no installed version gives
        // PanelMissing, and an installed panel gives Disconnected until Connect writes a config.
        Assert.Equal(AILink.PanelMissing, AISetup.Link(AIEngine.Claude, NoPanel));
        Assert.Equal(AILink.PanelMissing, AISetup.Link(AIEngine.Codex, NoPanel));
        Assert.Equal(AILink.Disconnected, AISetup.Link(AIEngine.Claude, installed));
        Assert.Equal(AILink.Disconnected, AISetup.Link(AIEngine.Codex, installed));

        // Null until panel/claude/ObraRa.mcpb exists, then exactly that path.
        Assert.Null(AISetup.ClaudeBundle(installed));
        Directory.CreateDirectory(Path.Combine(panel, "claude"));
        File.WriteAllText(Path.Combine(panel, "claude", "ObraRa.mcpb"), "");
        Assert.Equal(Path.Combine(panel, "claude", "ObraRa.mcpb"), AISetup.ClaudeBundle(installed));
    }

    [Fact]
    public async Task ConnectClaudeKeepsTheRestOfItsConfig()
    {
        // A top-level key and another server are written first, so the asserts show that Connect
        // merges its obrara entry instead of replacing the file.
        File.WriteAllText(Claude, """{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""");

        await AISetup.Connect(AIEngine.Claude, installed);

        Assert.Equal(AILink.Connected, AISetup.Link(AIEngine.Claude, installed));
        var config = Json.ReadObject(Claude)!;
        Assert.Equal("dark", Json.Str(config, "theme"));
        Assert.Equal("x", Json.Str(Json.Obj(Json.Obj(config, "mcpServers"), "other"), "command"));
        Assert.Equal("stdio", Json.Str(Json.Obj(Json.Obj(config, "mcpServers"), "obrara"), "type"));

        // The node the entry names is gone.
        var entry = Json.Obj(Json.Obj(config, "mcpServers"), "obrara")!;
        // Only the command changes. A node path that does not exist turns Connected into Outdated.
        entry["command"] = Path.Combine(Home, "gone", "node");
        File.WriteAllText(Claude, config.ToJsonString());
        Assert.Equal(AILink.Outdated, AISetup.Link(AIEngine.Claude, installed));
    }

    [Fact]
    public async Task ConnectCodexReplacesOnlyItsTable()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".codex"));
        // The obrara table sits between a top-level key and another table. The StartsWith and
        // EndsWith checks therefore prove that only its body was rewritten. Its old args path is
        // why Link reads Outdated before Connect.
        var before = "model = \"o3\"\n\n[mcp_servers.obrara]\ncommand = \"node\"\nargs = [\"/old/obrara-tools.js\"]\n\n"
            + "[mcp_servers.other]\ncommand = \"x\"\n";
        File.WriteAllText(Codex, before);
        Assert.Equal(AILink.Outdated, AISetup.Link(AIEngine.Codex, installed));

        await AISetup.Connect(AIEngine.Codex, installed);

        Assert.Equal(AILink.Connected, AISetup.Link(AIEngine.Codex, installed));
        var after = File.ReadAllText(Codex);
        Assert.StartsWith("model = \"o3\"\n\n[mcp_servers.obrara]\n", after);
        Assert.EndsWith("\n\n[mcp_servers.other]\ncommand = \"x\"\n", after);
        Assert.DoesNotContain("/old/", after);

        // Without the table, it is appended and the rest stays.
        File.WriteAllText(Codex, "model = \"o3\"");
        await AISetup.Connect(AIEngine.Codex, installed);
        Assert.StartsWith("model = \"o3\"\n\n[mcp_servers.obrara]\n", File.ReadAllText(Codex));
        Assert.Equal(AILink.Connected, AISetup.Link(AIEngine.Codex, installed));
    }

    [Fact]
    public async Task ConnectPremiereAddsItsOwnEntry()
    {
        Directory.CreateDirectory(AppPaths.Bundled);
        var bundle = Path.Combine(AppPaths.Bundled, "bundle.json");
        var kept = File.Exists(bundle) ? File.ReadAllText(bundle) : null;
        var server = Path.Combine(AppPaths.Bundled, "ai-test-server.js");
        try
        {
            // The bundle names a server file that is not there yet, so ConnectPremiere throws.
            // Once the empty file is written, PremiereLink reads Disconnected.
            File.WriteAllText(bundle, """{"premiere":{"server":"ai-test-server.js"}}""");
            Directory.CreateDirectory(Path.Combine(Home, ".codex"));
            await Assert.ThrowsAsync<AfterEffectsException>(() => AISetup.ConnectPremiere(AIEngine.Codex));
            File.WriteAllText(server, "");
            Assert.Equal(AILink.Disconnected, AISetup.PremiereLink(AIEngine.Codex));

            // After both connects, both links read Connected, so the Premiere entry did not push
            // out the obrara one.
            await AISetup.Connect(AIEngine.Codex, installed);
            await AISetup.ConnectPremiere(AIEngine.Codex);

            Assert.Equal(AILink.Connected, AISetup.PremiereLink(AIEngine.Codex));
            Assert.Equal(AILink.Connected, AISetup.Link(AIEngine.Codex, installed));
        }
        finally
        {
            File.Delete(server);
            // Restores bundle.json as it was found, or deletes it if this test created it.
            if (kept is null) File.Delete(bundle); else File.WriteAllText(bundle, kept);
        }
    }

    [Fact]
    public async Task ConnectWithoutPanelOrToolsSaysWhatToDo()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".codex"));
        // Connect refuses first without a panel, then without the tools script. The final assert
        // shows no Codex config was written in either case.
        var none = await Assert.ThrowsAsync<AfterEffectsException>(() => AISetup.Connect(AIEngine.Codex, NoPanel));
        Assert.Contains("Install the After Effects panel", none.Message);

        File.Delete(Path.Combine(panel, "mcp", "obrara-tools.js"));
        var bare = await Assert.ThrowsAsync<AfterEffectsException>(() => AISetup.Connect(AIEngine.Codex, installed));
        Assert.Contains("Install the panel again", bare.Message);
        Assert.False(File.Exists(Codex));
    }

    /// <summary>nodejs.org as the installer reads it: the checksum list, then the one archive it names.</summary>
    private sealed class NodeDownloads(string sums, byte[] archive) : HttpMessageHandler
    {
        /// <summary>
        /// Any path ending in /SHASUMS256.txt gets the checksum text; every other request gets the
        /// archive bytes, whatever file it names.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath.EndsWith("/SHASUMS256.txt")
                    ? new StringContent(sums) : new ByteArrayContent(archive),
            });
    }

    [Fact]
    public async Task NodeInstallsWhenTheTempFolderLiesOnAnotherVolume()
    {
        // A memory-backed temp folder, the runtime folder on disk under the test home, and the
        // system's PATH, where tar finds xz.
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        // On Unix, Path.GetTempPath follows TMPDIR. /dev/shm is memory-backed, so the download
        // lands on a different volume from the runtime folder.
        Environment.SetEnvironmentVariable("TMPDIR", "/dev/shm");
        Environment.SetEnvironmentVariable("PATH", path);
        var release = Path.Combine(Home, "node-release");
        try
        {
            var top = "node-v24.0.0-" + NodeRuntime.Platform;
            Directory.CreateDirectory(Path.Combine(release, top, "bin"));
            File.WriteAllText(Path.Combine(release, top, "bin", "node"), "");
            File.WriteAllText(Path.Combine(release, top, "LICENSE"), "");
            var archive = Path.Combine(release, top + NodeRuntime.Archive);
            Process.Start("/usr/bin/tar", ["-cJf", archive, "-C", release, top]).WaitForExit();
            var bytes = File.ReadAllBytes(archive);
            // A SHASUMS256 line: the lowercase hex SHA-256 of the archive, two spaces, then the
            // file name. The hash is taken over the same bytes the handler serves, so the check
            // matches.
            var sums = $"{Convert.ToHexStringLower(SHA256.HashData(bytes))}  {top}{NodeRuntime.Archive}\n";

            using var http = new HttpClient(new NodeDownloads(sums, bytes));
            // Success means Install returns the path of the node binary it unpacked.
            Assert.Equal(NodeRuntime.Binary, await NodeRuntime.Install(http));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            // Removes both the fake release and the installed runtime, so later tests find no node
            // runtime left behind.
            foreach (var dir in new[] { release, NodeRuntime.Folder })
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void RulesComeAndGoAsBlocks()
    {
        var file = Path.Combine(Home, ".claude", "CLAUDE.md");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        const string mine = "# Mine\n\nKeep this.\n";
        File.WriteAllText(file, mine);

        // After Effects rules are written again after the Premiere block, which checks that an
        // existing block is replaced, not added a second time.
        AISetup.WriteRules(AIEngine.Claude);
        AISetup.WriteRules(AIEngine.Claude, AIRules.Premiere);
        AISetup.WriteRules(AIEngine.Claude);
        var both = File.ReadAllText(file);
        Assert.StartsWith(mine, both);
        // A string split on a marker gives one more piece than there are markers. Three pieces
        // means two markers: one opening and one closing.
        Assert.Equal(3, both.Split("obrara:after-effects").Length); // one block: its two markers
        Assert.Contains("obrara-premiere", both);

        AISetup.RemoveRules(AIEngine.Claude);
        Assert.DoesNotContain("obrara:after-effects", File.ReadAllText(file));
        AISetup.RemoveRules(AIEngine.Claude, AIRules.Premiere);
        // Removing both blocks must return the file to exactly the user's own text.
        Assert.Equal(mine, File.ReadAllText(file));

        // Nothing to take out, nothing written.
        AISetup.RemoveRules(AIEngine.Codex);
        Assert.False(File.Exists(Path.Combine(Home, ".codex", "AGENTS.md")));
    }
}
