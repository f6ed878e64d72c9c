using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ObraRa.Core.AfterEffects;

public readonly record struct PanelHealth(bool Online, string? Version);

/// <summary>Talks to the ObraRa panel that After Effects hosts, over a local connection.</summary>
public sealed class AfterEffectsLink : IAfterEffectsLink
{
    /// <summary>
    /// There is no client-wide timeout; each request sets its own limit through a cancellation
    /// token.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Returns null unless the bridge file has a numeric port and a non-empty token. The file is
    /// read on every request, so a new port or token is found without a restart.
    /// </summary>
    private static (int Port, string Token)? Discovery()
    {
        var file = Json.ReadObject(AppPaths.AfterEffectsBridgeFile);
        var port = file is null ? null : Json.Num(file, "port");
        return port is { } p && Json.Str(file, "token") is { Length: > 0 } token
            ? ((int)p, token) : null;
    }

    public async Task<PanelHealth> Health()
    {
        if (Discovery() is not var (port, token)) return new PanelHealth(false, null);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/health");
            request.Headers.Add("X-ObraRa-Token", token);
            // The same token covers both the send and the body read, so 1.5 seconds is the limit
            // for the whole check.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
            using var response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new PanelHealth(false, null);
            var data = Json.ParseObject(await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false));
            // Online only when ok is true; the version may still be null.
            return Json.Bool(data, "ok") == true ? new PanelHealth(true, Json.Str(data, "version")) : new PanelHealth(false, null);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            return new PanelHealth(false, null);
        }
    }

    public async Task<JsonObject> Call(string tool, JsonObject args, TimeSpan? timeout = null)
    {
        if (Discovery() is not var (port, token))
            throw new AfterEffectsException("After Effects is not running with the ObraRa panel.");
        // args is deep-cloned because a JsonNode can have only one parent, and attaching the
        // caller's node directly would fail if it already belongs to another tree.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/call")
        {
            Content = new StringContent(new JsonObject { ["tool"] = tool, ["args"] = args.DeepClone() }.ToJsonString(Json.Compact),
                Encoding.UTF8, new MediaTypeHeaderValue("application/json")),
        };
        request.Headers.Add("X-ObraRa-Token", token);
        // The limit is ten minutes when no timeout is given; a timeout surfaces below as "did not
        // answer in time".
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(10));
        JsonObject envelope;
        try
        {
            using var response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false);
            // The body is parsed whatever the status code, so an error envelope still reaches the
            // ok check.
            envelope = Json.ParseObject(await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { throw new AfterEffectsException("After Effects did not answer in time."); }
        catch (HttpRequestException) { throw new AfterEffectsException("After Effects is not running with the ObraRa panel."); }
        if (Json.Bool(envelope, "ok") != true)
            throw new AfterEffectsException(Json.Str(envelope, "error") ?? "After Effects reported an error.");
        // A missing data object gives an empty object; the result is cloned, so it is detached
        // from the envelope.
        return Json.Obj(envelope, "data") is { } data ? (JsonObject)data.DeepClone() : new JsonObject();
    }
}
