/*
 * Tests the license service against LoopbackService, which points OBRARA_SERVICE_URL at a local
 * HttpListener that records each request and gives one fixed answer. Activation must post the key
 * and a non-empty instance and save the reply. With no server, activation and validation must
 * throw and leave the saved license as it was, while deactivation still clears it locally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.Licensing;

namespace ObraRa.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task ActivateSavesTheServersAnswer()
    {
        using var server = new LoopbackService("""{"status":"inactive","plan":"pro","email":"a@b.example"}""");
        var state = await LicenseService.Activate("KEY-1");

        var (path, body) = Assert.Single(server.Got);
        Assert.Equal("/license/activate", path);
        Assert.Equal("KEY-1", Json.Str(body, "key"));
        Assert.False(string.IsNullOrEmpty(Json.Str(body, "instance")));
        Assert.False(state.IsActive);
        Assert.Equal(state, LicenseService.Load());
        Assert.Equal("KEY-1", state.Key);
    }

    [Fact]
    public async Task UnreachableServerIsNoVerdict()
    {
        AppPaths.EnsureSupport();
        // A saved inactive license that the failed calls must leave untouched.
        File.WriteAllText(LicenseService.File, """{"key":"KEY-2","status":"inactive","checkedAt":5}""");
        var cached = LicenseService.Load();

        await Assert.ThrowsAsync<LicenseException>(() => LicenseService.Activate("KEY-3"));
        await Assert.ThrowsAsync<LicenseException>(() => LicenseService.Validate(cached));
        Assert.Equal(cached, LicenseService.Load());

        // Signing out still frees this computer when the server cannot be reached.
        var freed = await LicenseService.Deactivate(cached);
        // The freed state with its empty key is returned and saved even though the server call
        // fails.
        Assert.Equal("", freed.Key);
        Assert.Equal("", LicenseService.Load().Key);
        Assert.False(LicenseService.Load().IsActive);
    }
}

/// <summary>
/// A web service on loopback that gives every request the same answer and records what was posted;
/// the app's service address points at it while it lives.
/// </summary>
sealed class LoopbackService : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Path and parsed body of each request, locked because Serve adds to it from another thread.
    /// </summary>
    public readonly List<(string Path, JsonObject Body)> Got = [];

    public LoopbackService(string answer)
    {
        // Binds port 0 to learn a free port, then frees it for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        // Not awaited; the loop runs until the listener is closed.
        _ = Serve(answer);
        Environment.SetEnvironmentVariable("OBRARA_SERVICE_URL", url);
    }

    private async Task Serve(string answer)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            lock (Got) Got.Add((context.Request.Url!.AbsolutePath, Json.ParseObject(body.ToArray())));
            var bytes = System.Text.Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Points the service address at loopback port 9 instead of clearing it, so tests that run
        // afterwards reach no server.
        Environment.SetEnvironmentVariable("OBRARA_SERVICE_URL", "http://127.0.0.1:9/");
        listener.Close();
    }
}
