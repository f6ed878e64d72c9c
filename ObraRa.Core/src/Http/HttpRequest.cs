using System.Collections.Specialized;
using System.Web;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Http;

public sealed class HttpRequest
{
    private readonly Dictionary<string, string> headers;
    private readonly NameValueCollection query;

    internal HttpRequest(string method, string target, string version, Dictionary<string, string> headers, byte[] body)
    {
        Method = method;
        var mark = target.IndexOf('?');
        Path = mark < 0 ? target : target[..mark];
        // With no query the collection is empty, so QueryValue returns null.
        query = HttpUtility.ParseQueryString(mark < 0 ? "" : target[(mark + 1)..]);
        this.headers = headers;
        // HTTP/1.0 always closes after one answer. HTTP/1.1 closes only on "Connection: close".
        // The lower-case name works because the server builds headers case-insensitively.
        KeepAlive = version == "HTTP/1.1" && !string.Equals(Header("connection"), "close", StringComparison.OrdinalIgnoreCase);
        Json = Core.Json.ParseObject(body);
    }

    public string Method { get; }

    /// <summary>The path without the query.</summary>
    public string Path { get; }

    /// <summary>The body as an object, empty when there is none or it is not one.</summary>
    public JsonObject Json { get; }

    internal bool KeepAlive { get; }

    public string? Header(string name) => headers.GetValueOrDefault(name);

    /// <summary>
    /// A repeated key comes back as its values joined by commas.
    /// </summary>
    public string? QueryValue(string name) => query[name];
}
