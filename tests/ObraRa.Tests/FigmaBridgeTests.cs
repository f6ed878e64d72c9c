/*
 * Runs a FigmaBridge on a free loopback port and plays both of its clients over HttpClient. The
 * plugin says hello for a session, long-polls /next for jobs and posts each outcome to /result.
 * The agent sends code to /exec with the token read from the bridge file and waits for that
 * outcome. The constructor finds a port by binding and releasing a listener, starts the bridge
 * with a fake After Effects panel and waits until it listens. Tests that need a license replace
 * the static LicenseCheck, and Dispose restores the saved delegate so the next test meets the real
 * check.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.Bridge;
using ObraRa.Core.Imports;
using ObraRa.Core.Licensing;

namespace ObraRa.Tests;

/// <summary>The bridge over real HTTP on 127.0.0.1, the plugin and the agent each played by a client.</summary>
public sealed class FigmaBridgeTests : IDisposable
{
    /// <summary>
    /// Saved before any test replaces it, since LicenseCheck is static and shared by every bridge.
    /// </summary>
    private readonly Func<bool> licenseCheck = FigmaBridge.LicenseCheck;
    private readonly HttpClient http = new();
    private readonly FigmaBridge bridge;
    private readonly int port;

    public FigmaBridgeTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping frees the port so the bridge can bind it.
        probe.Stop();
        var afterEffects = new FakeAfterEffects("1.4.0", null);
        bridge = new FigmaBridge(port, new ImportService(afterEffects), afterEffects);
        bridge.Start();
        // Waits up to five seconds for Listening so no request races the bridge's start.
        Assert.True(SpinWait.SpinUntil(() => bridge.Snapshot().Listening, 5000));
    }

    public void Dispose()
    {
        FigmaBridge.LicenseCheck = licenseCheck;
        bridge.Dispose();
        http.Dispose();
    }

    /// <summary>
    /// The token as an agent finds it, in the file the bridge wrote.
    /// </summary>
    private static string FileToken => Json.Str(Json.ReadObject(AppPaths.FigmaBridgeFile), "token")!;

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, JsonObject? body = null,
        CancellationToken cancel = default, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}{path}");
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // TryAddWithoutValidation passes values such as a foreign Host or Origin "null" through
        // unchecked.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return http.SendAsync(request, cancel);
    }

    private static async Task<JsonObject> Body(HttpResponseMessage response) =>
        Json.ParseObject(await response.Content.ReadAsByteArrayAsync());

    /// <summary>
    /// Registers session s1 as the plugin page does, with the literal Origin "null".
    /// </summary>
    private Task<HttpResponseMessage> Hello() => Send(HttpMethod.Post, "/hello", new()
    {
        ["session"] = "s1",
        ["info"] = new JsonObject { ["fileName"] = "Landing", ["pluginVersion"] = 6 },
    }, default, ("Origin", "null"));

    /// <summary>
    /// Reads the queued count from /status with the file token; null if the field is missing.
    /// </summary>
    private async Task<double?> Queued() =>
        Json.Num(await Body(await Send(HttpMethod.Get, "/status", null, default, ("x-bridge-token", FileToken))), "queued");

    [Fact]
    public async Task AgentCommandRunsInThePluginAndItsResultComesBack()
    {
        FigmaBridge.LicenseCheck = () => true;
        Assert.Equal(HttpStatusCode.NoContent, (await Hello()).StatusCode);
        // The plugin's poll for s1, which the bridge holds open until a job arrives.
        var next = Send(HttpMethod.Get, "/next?session=s1");
        // Other requests go on while the plugin's poll is held.
        Assert.Equal(0, await Queued());
        Assert.False(next.IsCompleted);

        var exec = Send(HttpMethod.Post, "/exec", new() { ["code"] = "return figma.currentPage.name" },
            default, ("x-bridge-token", FileToken));
        // The exec reaches the held poll as a job whose id the result must echo.
        var job = await Body(await next);
        Assert.Equal("return figma.currentPage.name", Json.Str(job, "code"));
        // Posted without a token, as the plugin does.
        var result = await Send(HttpMethod.Post, "/result", new() { ["id"] = Json.Str(job, "id"), ["ok"] = true, ["value"] = "Page 1" });
        Assert.Equal(HttpStatusCode.NoContent, result.StatusCode);

        var answer = await exec;
        Assert.Equal("application/json; charset=utf-8", answer.Content.Headers.ContentType!.ToString());
        Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var done = await Body(answer);
        Assert.True(Json.Bool(done, "ok"));
        Assert.Equal("Page 1", Json.Str(done, "value"));
    }

    [Fact]
    public async Task CommandIsDroppedWhenTheAgentHangsUp()
    {
        FigmaBridge.LicenseCheck = () => true;
        await Hello();
        using var cancel = new CancellationTokenSource();
        var exec = Send(HttpMethod.Post, "/exec", new() { ["code"] = "1" }, cancel.Token, ("x-bridge-token", FileToken));
        // Up to 100 checks 20 ms apart; with no poll open, the command stays queued.
        for (var i = 0; i < 100 && await Queued() != 1; i++) await Task.Delay(20);
        Assert.Equal(1, await Queued());

        // Cancelling drops the agent's request, and the bridge must then take the command off the
        // queue.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => exec);
        for (var i = 0; i < 100 && await Queued() != 0; i++) await Task.Delay(20);
        Assert.Equal(0, await Queued());
    }

    [Fact]
    public async Task CommunityPluginNeverPicksUpAQueuedCommand()
    {
        FigmaBridge.LicenseCheck = () => true;
        await Send(HttpMethod.Post, "/hello", new()
        {
            ["session"] = "c1",
            ["info"] = new JsonObject { ["fileName"] = "Landing", ["kind"] = "community" },
        }, default, ("Origin", "null"));
        // Untargeted, and queued for a plugin that connects later, as none takes commands yet.
        _ = Send(HttpMethod.Post, "/exec", new() { ["code"] = "1", ["waitForPlugin"] = 30 }, default, ("x-bridge-token", FileToken));
        for (var i = 0; i < 100 && await Queued() != 1; i++) await Task.Delay(20);

        using var cancel = new CancellationTokenSource();
        // The community session's poll must stay open although a command is waiting.
        var community = Send(HttpMethod.Get, "/next?session=c1", null, cancel.Token);
        await Task.WhenAny(community, Task.Delay(500));
        Assert.False(community.IsCompleted);

        await Hello();
        // A regular session that says hello afterwards gets the same command.
        Assert.Equal("1", Json.Str(await Body(await Send(HttpMethod.Get, "/next?session=s1")), "code"));
        // Ends the community poll, which is still held.
        cancel.Cancel();
    }

    [Fact]
    public async Task RefusesForeignHostsBrowsersWrongTokensAndUnlicensedCalls()
    {
        // The real check: no licence file reads as not active.
        File.Delete(LicenseService.File);

        async Task<HttpStatusCode> Status(params (string, string)[] headers) =>
            (await Send(HttpMethod.Get, "/status", null, default, headers)).StatusCode;
        // Right token with a localhost Host passes; a foreign Host on the same port, an Origin, no
        // token and a token one character short are each refused.
        Assert.Equal(HttpStatusCode.OK, await Status(("x-bridge-token", bridge.Token), ("Host", $"localhost:{port}")));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(("x-bridge-token", bridge.Token), ("Host", $"rebound.example:{port}")));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(("x-bridge-token", bridge.Token), ("Origin", "null")));
        Assert.Equal(HttpStatusCode.Forbidden, await Status());
        Assert.Equal(HttpStatusCode.Forbidden, await Status(("x-bridge-token", bridge.Token[..^1])));

        // Push carries no token yet still meets the license gate, with the same 402 and message as
        // a tokened exec.
        var push = await Send(HttpMethod.Post, "/push", new() { ["scenes"] = new JsonArray() });
        var exec = await Send(HttpMethod.Post, "/exec", new() { ["code"] = "1" }, default, ("x-bridge-token", bridge.Token));
        foreach (var refused in new[] { push, exec })
        {
            Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);
            Assert.StartsWith("The Figma import is part of ObraRa Pro.", Json.Str(await Body(refused), "error"));
        }

        // The plugin page's preflight: no token is sent with it.
        var preflight = await Send(HttpMethod.Options, "/push", null, default, ("Origin", "null"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Contains("x-bridge-token", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
        // Lets the plugin page reach a loopback address from its origin.
        Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
    }
}
