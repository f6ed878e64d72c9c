/*
 * Checks that Heartbeat sends nothing while disabled and, across three enabled calls, a single
 * heartbeat event to /events, captured by a LoopbackService.
 */
using ObraRa.Core;

namespace ObraRa.Tests;

public class TelemetryTests
{
    [Fact]
    public async Task HeartbeatGoesOutOnceADayAndOnlyWhenEnabled()
    {
        AppPaths.EnsureSupport();
        File.Delete(Path.Combine(AppPaths.Support, "telemetry.json"));
        using var server = new LoopbackService("{}");

        Telemetry.Enabled = false;
        Telemetry.Heartbeat();
        Telemetry.Enabled = true;
        for (var i = 0; i < 3; i++) Telemetry.Heartbeat();

        for (var wait = 0; wait < 50 && server.Got.Count == 0; wait++) await Task.Delay(100);
        // After the first request arrives, a further 300 ms gives any extra heartbeats time to
        // land before Assert.Single.
        await Task.Delay(300);
        var (path, body) = Assert.Single(server.Got);
        Assert.Equal("/events", path);
        Assert.Equal("heartbeat", Json.Str(body, "event"));
    }
}
