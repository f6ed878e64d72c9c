using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Http;

/// <summary>
/// Plain HTTP/1.1 on a listener the caller started. Each connection runs on its own task, so a
/// request held open for long (the plugin's /next) never holds up the others.
/// </summary>
public sealed class HttpServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly Action<HttpExchange> handler;
    private volatile bool stopped;

    public HttpServer(TcpListener listener, Action<HttpExchange> handler)
    {
        this.listener = listener;
        this.handler = handler;
        Loop = Accept();
    }

    /// <summary>Ends when Dispose stops the listener; faults only when accepting breaks otherwise.</summary>
    public Task Loop { get; }

    public void Dispose()
    {
        stopped = true;
        listener.Stop();
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            // Stopping the listener breaks the pending accept: that is the clean end, not a fault.
            catch (Exception) when (stopped) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var owned = client;
        var connection = new Connection(client.GetStream());
        try
        {
            // Open connections outlive Dispose so answers still held reach their clients, but a
            // stopped server takes no new request on them.
            while (await connection.ReadRequest().ConfigureAwait(false) is { } request && !stopped)
            {
                var exchange = new HttpExchange(request);
                try { handler(exchange); }
                catch (Exception error) { exchange.Respond(500, new JsonObject { ["error"] = error.Message }); }
                if (!await connection.Watch(exchange.Answer).ConfigureAwait(false))
                {
                    exchange.PeerClosed();
                    return;
                }
                if (await exchange.Answer.ConfigureAwait(false) is not { } response) return;
                await connection.Write(response).ConfigureAwait(false);
                if (!request.KeepAlive) return;
            }
        }
        // The peer broke off in the middle of a request or an answer.
        catch (IOException) { }
    }

    // Holds bytes read ahead of the parser: the read that watches a pending exchange for the
    // peer going away may already bring the next request.
    private sealed class Connection(NetworkStream stream)
    {
        private byte[] buffer = new byte[8192];
        private int start, end;
        private Task<int>? reading;

        public async Task<HttpRequest?> ReadRequest()
        {
            int head;
            while ((head = buffer.AsSpan(start, end - start).IndexOf("\r\n\r\n"u8)) < 0)
                if (!await Fill().ConfigureAwait(false)) return null;
            var lines = Encoding.Latin1.GetString(buffer, start, head).Split("\r\n");
            start += head + 4;
            var parts = lines[0].Split(' ');
            if (parts.Length != 3) return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
                if (line.IndexOf(':') is var colon and > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            // curl waits a second for this before sending a large body.
            if (headers.TryGetValue("expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                await Write("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray()).ConfigureAwait(false);
            var length = headers.TryGetValue("content-length", out var value) && int.TryParse(value, out var n) ? n : 0;
            while (end - start < length)
                if (!await Fill().ConfigureAwait(false)) return null;
            var body = buffer[start..(start + length)];
            start += length;
            return new HttpRequest(parts[0], parts[1], parts[2], headers, body);
        }

        /// <summary>Waits for the answer; false when the peer closed before it came.</summary>
        public async Task<bool> Watch(Task answer)
        {
            try
            {
                while (!answer.IsCompleted)
                {
                    // An unfinished read stays pending for the next request.
                    if (await Task.WhenAny(Read(), answer).ConfigureAwait(false) == answer) break;
                    if (!await Fill().ConfigureAwait(false)) return false;
                }
                return true;
            }
            catch (IOException) { return false; }
        }

        public async Task Write(byte[] bytes) => await stream.WriteAsync(bytes).ConfigureAwait(false);

        private Task<int> Read()
        {
            if (reading != null) return reading;
            // Room is made only between reads, since a pending read fills the buffer's tail.
            if (start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            if (end == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            return reading = stream.ReadAsync(buffer, end, buffer.Length - end);
        }

        private async Task<bool> Fill()
        {
            var read = await Read().ConfigureAwait(false);
            reading = null;
            end += read;
            return read > 0;
        }
    }
}
