using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Http;

/// <summary>One request and its answer. Respond may be called from any thread, the first answer wins.</summary>
public sealed class HttpExchange
{
    // Continuations run apart from Respond, whose callers often hold their own lock.
    private readonly TaskCompletionSource<byte[]?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<Action> closers = [];

    internal HttpExchange(HttpRequest request) => Request = request;

    public HttpRequest Request { get; }

    /// <summary>The answer's bytes, or null when the peer went away first.</summary>
    internal Task<byte[]?> Answer => answer.Task;

    public void Respond(int status) => Send(status, null);

    public void Respond(int status, JsonObject body) =>
        Send(status, Encoding.UTF8.GetBytes(body.ToJsonString(Json.Compact)));

    /// <summary>Runs when the client disconnects before it was answered.</summary>
    public void OnPeerClose(Action action)
    {
        lock (closers) closers.Add(action);
    }

    internal void PeerClosed()
    {
        if (!answer.TrySetResult(null)) return;
        Action[] actions;
        lock (closers) actions = [.. closers];
        foreach (var action in actions) action();
    }

    private void Send(int status, byte[]? body)
    {
        if (answer.Task.IsCompleted) return;
        // The Figma plugin's page fetches from a null origin, with a preflight for its JSON and
        // token headers, and Chrome asks separately before a page may reach a local address.
        var head = new StringBuilder($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\n")
            .Append("Access-Control-Allow-Origin: *\r\n")
            .Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n")
            .Append("Access-Control-Allow-Headers: content-type, x-bridge-token\r\n")
            .Append("Access-Control-Allow-Private-Network: true\r\n")
            .Append(Request.KeepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
        if (body != null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
        // A 204 carries no length at all.
        if (status != 204) head.Append($"Content-Length: {body?.Length ?? 0}\r\n");
        answer.TrySetResult([.. Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()), .. body ?? []]);
    }
}
