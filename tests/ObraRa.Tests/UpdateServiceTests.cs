/*
 * Tests UpdateService against an HttpListener feed on a free loopback port. The constructor points
 * OBRARA_SERVICE_URL at the feed's /api path and starts Serve. Serve answers the latest.json query
 * and the release download. Dispose closes the listener, restores the variable and deletes the
 * downloaded file. Serve reads the checksum field on every request, so a test can change it before
 * checking.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ObraRa.App.Platform;
using ObraRa.Core;

namespace ObraRa.Tests;

/// <summary>The update check against a feed this test serves on 127.0.0.1.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private static readonly byte[] Release = "#!/bin/sh\necho installed\n"u8.ToArray();

    private readonly string? serviceBefore = Environment.GetEnvironmentVariable("OBRARA_SERVICE_URL");
    private readonly HttpListener feed = new();
    private readonly string address;
    /// <summary>
    /// This is the lowercase hex SHA-256 of Release, so by default the advertised checksum matches
    /// the served bytes.
    /// </summary>
    private string checksum = Convert.ToHexStringLower(SHA256.HashData(Release));

    public UpdateServiceTests()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so that HttpListener can bind
        // the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        feed.Prefixes.Add(address);
        feed.Start();
        // Serve is left running unawaited and returns once closing the listener makes
        // GetContextAsync throw.
        _ = Serve();
        Environment.SetEnvironmentVariable("OBRARA_SERVICE_URL", address + "api");
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await feed.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            // The paths are taken from the root of address. Any other path gets a 404 with an
            // empty body.
            byte[]? body = context.Request.Url!.AbsolutePath switch
            {
                // Far above any version the test host reports as the app's own.
                "/api/updates/latest.json" => Encoding.UTF8.GetBytes(
                    $$"""{"version": "999.0.0", "url": "{{address}}files/ObraRa-999.0.0.run", "sha256": "{{checksum}}"}"""),
                "/files/ObraRa-999.0.0.run" => Release,
                _ => null,
            };
            context.Response.StatusCode = body is null ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(body ?? []);
            context.Response.Close();
        }
    }

    private static string Downloaded => Path.Combine(AppPaths.Support, "Updates", "ObraRa-999.0.0.run");

    [Fact]
    public async Task NewerVersionIsDownloadedCheckedAndPending()
    {
        var updates = new UpdateService();

        Assert.True(await updates.CheckAndDownload());

        Assert.Equal("999.0.0", updates.PendingVersion);
        Assert.Null(updates.LastError);
        Assert.NotNull(updates.LastCheck);
        // The bytes that were saved must equal the served release exactly.
        Assert.Equal(Release, File.ReadAllBytes(Downloaded));
    }

    [Fact]
    public async Task WrongChecksumDeletesTheDownloadAndLeavesNothingPending()
    {
        // Sixty-four zeros are valid hex for a SHA-256 value but cannot match Release, so the
        // download fails verification.
        checksum = new string('0', 64);
        var updates = new UpdateService();

        Assert.False(await updates.CheckAndDownload());

        Assert.Null(updates.PendingVersion);
        Assert.NotNull(updates.LastError);
        Assert.False(File.Exists(Downloaded));
    }

    public void Dispose()
    {
        feed.Close();
        Environment.SetEnvironmentVariable("OBRARA_SERVICE_URL", serviceBefore);
        File.Delete(Downloaded);
    }
}
