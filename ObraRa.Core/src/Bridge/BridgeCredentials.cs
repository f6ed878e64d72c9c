using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Bridge;

public static class BridgeCredentials
{
    /// <summary>
    /// Reuses the token from the discovery file, or makes a new one, and rewrites the file
    /// with the current process and port.
    /// </summary>
    public static string LoadOrCreate(int port)
    {
        // A missing or unreadable file, or one with no token, yields an empty token, which is
        // treated as absent.
        var token = Json.Str(Json.ReadObject(AppPaths.FigmaBridgeFile), "token");
        if (string.IsNullOrEmpty(token))
        {
            // 24 random bytes give a 48-character lowercase hex token.
            token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        }

        // Runs even when the token is reused, so the file always carries this process id and port.
        Write(token, port);
        return token;
    }

    static void Write(string token, int port)
    {
        AppPaths.EnsureSupport();
        var obj = new JsonObject
        {
            ["host"] = "app",
            ["pid"] = Environment.ProcessId,
            ["port"] = port,
            ["token"] = token,
        };
        var path = AppPaths.FigmaBridgeFile;

        // Written to a per-process temp file, limited to the owner, then moved over the old one.
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, obj.ToJsonString(Json.Pretty));
        if (!OperatingSystem.IsWindows())
        {
            // Permissions are narrowed before the move, so the file never appears at the final
            // path with wider access.
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        // Overwrite replaces any earlier file in a single move.
        File.Move(tmp, path, overwrite: true);
    }
}
