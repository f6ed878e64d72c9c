/*
 * Tests the After Effects panel service and link against real files and a real loopback HTTP
 * server. The install test puts a bundle.json and a zipped manifest in the bundled folder, then
 * fakes an installed panel and a legacy copy. It checks that Install reports the new version,
 * empties the legacy list and leaves one new backup holding the old manifest, and that a package
 * with another bundle id is refused. The link test serves a fake panel on a free port, publishes
 * its port and token in the bridge file, and checks health, a wrapped tool result, an error
 * envelope and going offline once the file is gone.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.Http;

namespace ObraRa.Tests;

public class AfterEffectsTests
{
    /// <summary>
    /// The smallest manifest the tests need: a root element whose bundle id and version attributes
    /// are what ManifestVersion reads back.
    /// </summary>
    private static string Manifest(string id, string version) =>
        $"""<ExtensionManifest ExtensionBundleId="{id}" ExtensionBundleVersion="{version}"/>""";

    /// <summary>
    /// Fakes an installed panel by writing the manifest at folder/CSXS/manifest.xml with the
    /// service's own bundle id.
    /// </summary>
    private static void Installed(string folder, string version)
    {
        Directory.CreateDirectory(Path.Combine(folder, "CSXS"));
        File.WriteAllText(Path.Combine(folder, "CSXS", "manifest.xml"), Manifest(AfterEffectsService.BundleId, version));
    }

    private static void Package(string zip, string id, string version)
    {
        // ZipArchiveMode.Create needs a fresh file, so the old package goes first; File.Delete
        // does nothing when the file is absent.
        File.Delete(zip);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("CSXS/manifest.xml").Open());
        writer.Write(Manifest(id, version));
    }

    private static string[] Backups()
    {
        var folder = Path.Combine(AppPaths.Support, "Backups");
        // Before the first backup the folder may not exist, so an empty array lets the test diff
        // before and after either way.
        return Directory.Exists(folder) ? Directory.GetDirectories(folder, AfterEffectsService.FolderName + "-*") : [];
    }

    [Fact]
    public void InstallMovesOldCopiesAsideAndRefusesAForeignPackage()
    {
        var legacy = Path.Combine(AppPaths.UserExtensions, "ObraRa-old");
        Directory.CreateDirectory(AppPaths.Bundled);
        try
        {
            File.WriteAllText(Path.Combine(AppPaths.Bundled, "bundle.json"), """{"afterEffects":{"version":"2.1.0","file":"panel.zip"}}""");
            var zip = Path.Combine(AppPaths.Bundled, "panel.zip");
            Package(zip, AfterEffectsService.BundleId, "2.1.0");
            Installed(AfterEffectsService.UserFolder, "1.0.0");
            Installed(legacy, "0.9.0");
            // Installed 1.0.0 against bundled 2.1.0 must read as an update before installing.
            Assert.True(AfterEffectsService.LocalStatus().UpdateAvailable);
            var before = Backups();

            Assert.Equal("2.1.0", AfterEffectsService.Install().Version);
            var status = AfterEffectsService.LocalStatus();
            Assert.Equal("2.1.0", status.InstalledVersion);
            Assert.False(status.UpdateAvailable);
            Assert.Empty(status.LegacyCopies);
            // Except(before) isolates the backup made by this install even if earlier runs left
            // some, and Assert.Single requires exactly one.
            Assert.Equal("1.0.0", AfterEffectsService.ManifestVersion(Assert.Single(Backups().Except(before))));

            // A foreign id at a higher version, so the refusal has to come from the id and not
            // from version order.
            Package(zip, "com.other.tool", "9.0.0");
            var refused = Assert.Throws<AfterEffectsException>(AfterEffectsService.Install);
            Assert.Equal("The bundled package is not ObraRa.", refused.Message);
            Assert.Equal("2.1.0", AfterEffectsService.LocalStatus().InstalledVersion);
        }
        finally
        {
            // Only the bundled folder and the two panel folders are removed; backups stay.
            Directory.Delete(AppPaths.Bundled, true);
            foreach (var folder in new[] { AfterEffectsService.UserFolder, legacy })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task LinkTalksToThePanelItFindsInTheBridgeFile()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint once the listener
        // has started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The panel answers only with its token, and wraps each tool's answer in an ok/data envelope.
        var panel = new HttpServer(listener, exchange =>
        {
            var request = exchange.Request;
            if (request.Header("X-ObraRa-Token") != "panel-token") exchange.Respond(401);
            else if (request.Path == "/health") exchange.Respond(200, new() { ["ok"] = true, ["version"] = "1.5.2" });
            else if (Json.Str(request.Json, "tool") == "get_status")
                exchange.Respond(200, new() { ["ok"] = true, ["data"] = new JsonObject { ["args"] = Json.Copy(request.Json["args"]) } });
            else exchange.Respond(500, new() { ["ok"] = false, ["error"] = "No composition is open." });
        });
        AppPaths.EnsureSupport();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The link finds the panel only through the port and token in this file.
        File.WriteAllText(AppPaths.AfterEffectsBridgeFile, new JsonObject { ["port"] = port, ["token"] = "panel-token" }.ToJsonString());
        try
        {
            var link = new AfterEffectsLink();
            Assert.Equal(new PanelHealth(true, "1.5.2"), await link.Health());
            var data = await link.Call("get_status", new() { ["deep"] = true });
            Assert.True(Json.Bool(Json.Obj(data, "args"), "deep"));
            // Any tool other than get_status gets the 500 envelope, and its error text becomes the
            // exception message.
            var failed = await Assert.ThrowsAsync<AfterEffectsException>(() => link.Call("build_scene", []));
            Assert.Equal("No composition is open.", failed.Message);

            File.Delete(AppPaths.AfterEffectsBridgeFile);
            // With the bridge file gone, Health returns offline rather than throwing.
            Assert.False((await link.Health()).Online);
        }
        finally
        {
            File.Delete(AppPaths.AfterEffectsBridgeFile);
            panel.Dispose();
        }
        // A stop asked for ends the loop without a fault.
        await panel.Loop.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
