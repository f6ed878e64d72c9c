/*
 * Tests PremiereService against a bundle folder that each test rebuilds. The constructor writes
 * bundle.json with the plugin, QE and hub server entries, the Package helpers put matching zip
 * files beside it, and Dispose stops the hub and deletes the folder. The tests cover four things:
 * registering the plugin in Premiere's UXP plugin list, refusing bad packages, saving a signed key
 * and the hub's check-in tracking. The service is static and its folders are shared, so the tests
 * depend on running one at a time, as TestHome sets.
 */
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.Premiere;

namespace ObraRa.Tests;

public sealed class PremiereServiceTests : IDisposable
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet; the first test creates
    /// the folder itself.
    /// </summary>
    private static readonly string PluginList = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Adobe", "UXP", "PluginsInfo", "v1", "PPRO.json");

    public PremiereServiceTests()
    {
        Directory.CreateDirectory(AppPaths.Bundled);
        // The versions here, 1.2.0 and 1.0.1, match those that Packages writes into the manifests
        // and that the tests expect back after Install.
        File.WriteAllText(Path.Combine(AppPaths.Bundled, "bundle.json"), """
            {"premiere": {"version": "1.2.0", "file": "premiere.zip", "server": "premiere-server/server.js",
              "qe": {"version": "1.0.1", "file": "qe.zip"}}}
            """);
    }

    public void Dispose()
    {
        // xUnit disposes each test's instance, so every test ends by stopping the hub, including
        // tests that never started one.
        PremiereService.StopHub();
        Directory.Delete(AppPaths.Bundled, true);
    }

    private static void Package(string name, params (string Path, string Text)[] files)
    {
        var file = Path.Combine(AppPaths.Bundled, name);
        // ZipArchiveMode.Create will not open a file that already exists, so a package written
        // earlier in the same test is removed first.
        File.Delete(file);
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        foreach (var (path, text) in files)
        {
            // In create mode only one entry stream may be open at a time, so each writer is
            // disposed before the next entry is created.
            using var writer = new StreamWriter(zip.CreateEntry(path).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// Passing another pluginId builds a plugin package whose manifest names a foreign id, which
    /// Install must refuse.
    /// </summary>
    private static void Packages(string pluginId = PremiereService.PluginId)
    {
        Package("premiere.zip", ("manifest.json", $$"""{"id": "{{pluginId}}", "name": "ObraRa", "version": "1.2.0"}"""),
            ("index.js", "// panel"));
        Package("qe.zip", ("CSXS/manifest.xml",
            $"""<ExtensionManifest ExtensionBundleId="{PremiereService.QeBundleId}" ExtensionBundleVersion="1.0.1"/>"""));
    }

    [Fact]
    public async Task InstallRegistersThePluginBesideOthersAndALostRegistrationNeedsRepair()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PluginList)!);
        // The list starts with another plugin so the test can check that Install adds its own
        // entry and keeps existing ones.
        File.WriteAllText(PluginList, """{"plugins": [{"pluginId": "other", "version": "9"}]}""");
        Packages();
        Assert.True(PremiereService.Shipped);

        await PremiereService.Install();

        // PluginState gives the installed version and a repair flag: after a clean install this is
        // ("1.2.0", false).
        Assert.Equal(("1.2.0", false), await PremiereService.PluginState());
        Assert.Equal("1.0.1", PremiereService.QeVersion());
        var plugins = Json.Arr(Json.ReadObject(PluginList), "plugins")!.OfType<JsonObject>().ToList();
        Assert.Contains(plugins, p => Json.Str(p, "pluginId") == "other");
        var ours = plugins.Single(p => Json.Str(p, "pluginId") == PremiereService.PluginId);
        Assert.True(File.Exists(Path.Combine(Json.Str(ours, "path")!, "index.js")));

        // Premiere rewrote its list without ObraRa: the copy on disk is there, the registration is not.
        File.WriteAllText(PluginList, """{"plugins": [{"pluginId": "other", "version": "9"}]}""");
        // With the copy still on disk but the list entry gone, the version reads as null and
        // repair is flagged; a second Install restores the entry.
        Assert.Equal((null, true), await PremiereService.PluginState());
        await PremiereService.Install();
        Assert.Equal(("1.2.0", false), await PremiereService.PluginState());
    }

    [Fact]
    public async Task InstallRefusesMissingForeignAndBrokenPackagesAndLeavesTheInstalledCopy()
    {
        Packages();
        await PremiereService.Install();
        // The state from a good install is kept so the test can show that no failed Install below
        // changes it.
        var before = await PremiereService.PluginState();
        Assert.Equal(("1.2.0", false), before);
        File.Delete(Path.Combine(AppPaths.Bundled, "premiere.zip"));
        Assert.False(PremiereService.Shipped);
        await Assert.ThrowsAsync<PremiereException>(PremiereService.Install);

        Packages(pluginId: "someone.else");
        await Assert.ThrowsAsync<PremiereException>(PremiereService.Install);

        File.WriteAllText(Path.Combine(AppPaths.Bundled, "premiere.zip"), "not a zip");
        await Assert.ThrowsAsync<PremiereException>(PremiereService.Install);
        Assert.Equal(before, await PremiereService.PluginState());
    }

    [Fact]
    public async Task SaveKeyKeepsOnlyAKeySignedForTheGivenPublicKey()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = signer.ExportSubjectPublicKeyInfoPem();
        var payload = Encoding.UTF8.GetBytes("""{"email":"a@b.example"}""");
        // A key is the base64url payload, a dot, then the base64url ECDSA P-256/SHA-256 signature
        // of those payload bytes.
        var key = Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signer.SignData(payload, HashAlgorithmName.SHA256));
        PremiereService.RemoveKey();

        // The surrounding space and newline are accepted, so SaveKey tolerates whitespace pasted
        // around a key.
        Assert.True(await PremiereService.SaveKey(" " + key + "\n", publicKey));
        Assert.True(PremiereService.KeySaved());
        PremiereService.RemoveKey();
        Assert.False(PremiereService.KeySaved());

        // Another payload under the same signature, the product's own public key, and no signature.
        var changed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"email":"c@d.example"}""")) + key[key.IndexOf('.')..];
        foreach (var (candidate, pem) in new[] { (changed, publicKey), (key, AppPaths.PublicKey), (key.Split('.')[0], publicKey) })
        {
            Assert.False(await PremiereService.SaveKey(candidate, pem));
            // Every rejection leaves a non-empty LastNotice and no saved key.
            Assert.False(string.IsNullOrEmpty(PremiereService.LastNotice));
            Assert.False(PremiereService.KeySaved());
        }
    }

    [Fact]
    public async Task TheHubReportsHowLongAgoThePanelCheckedInUntilItIsStopped()
    {
        var server = Path.Combine(AppPaths.Bundled, "premiere-server", "server.js");
        Directory.CreateDirectory(Path.GetDirectoryName(server)!);
        // The hub script comes from the repository's stubs folder and goes to the path that
        // bundle.json names as the server.
        File.Copy(Path.Combine(RepoRoot(), "stubs", "bundle", "premiere-server", "server.js"), server);
        using var http = new HttpClient();
        var checkin = $"http://127.0.0.1:{PremiereService.HubPort}/checkin";

        await PremiereService.EnsureHub();
        // Up to 50 retries at 100 ms each allow about five seconds. On the 50th failure the filter
        // no longer matches and the exception fails the test.
        for (var tries = 0; ; tries++)
        {
            // The server needs a moment to listen.
            try { (await http.PostAsync(checkin, new StringContent("{}"))).EnsureSuccessStatusCode(); break; }
            catch (HttpRequestException) when (tries < 50) { await Task.Delay(100); }
        }

        // A second call while ours runs starts nothing, or StopHub would leave a hub answering.
        await PremiereService.EnsureHub();
        // A null result becomes -1, which falls outside 0..5 and fails the check, so a fresh
        // check-in must report a value from 0 to 5.
        Assert.InRange(await PremiereService.PanelSeen() ?? -1, 0, 5);
        PremiereService.StopHub();
        Assert.Null(await PremiereService.PanelSeen());
        // Once the hub is stopped, nothing listens on HubPort, so the post itself fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.PostAsync(checkin, null));
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
