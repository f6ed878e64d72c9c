using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Http;

// SKELETON: to be written.
public sealed class HttpServer(TcpListener listener, Action<HttpExchange> handler) : IDisposable
{
    public Task Loop { get; } = Task.CompletedTask;
    public void Dispose() { }
}

public sealed class HttpExchange
{
    public HttpRequest Request { get; } = new();
    public void Respond(int status) { }
    public void Respond(int status, JsonObject body) { }
    public void OnPeerClose(Action action) { }
}

public sealed class HttpRequest
{
    public string Method { get; } = "";
    public string Path { get; } = "";
    public string? Header(string name) => null;
    public string? QueryValue(string name) => null;
    public JsonObject Json { get; } = [];
}
