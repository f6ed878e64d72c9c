using System.Text;
using System.Text.Json.Nodes;

namespace ObraRa.Core;

/// <summary>
/// Anonymous usage events. Nothing here may disturb the app: a closed setting sends nothing, and a
/// dead network or a locked file is passed over in silence.
/// </summary>
public static class Telemetry
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Send runs on import threads too, and the file is read, changed and written whole.
    private static readonly Lock Gate = new();

    private static string FilePath => Path.Combine(AppPaths.Support, "telemetry.json");

    private static string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static bool Enabled
    {
        get => Json.Bool(Json.ReadObject(FilePath), "enabled") ?? true;
        set => Change(saved => saved["enabled"] = value);
    }

    public static void Send(string name, JsonObject? props)
    {
        try
        {
            if (!Enabled) return;
            // Built here rather than in the task, so the caller's props and the address are taken
            // as they are now.
            var body = new JsonObject
            {
                ["event"] = name,
                ["props"] = Json.Copy(props),
                ["app"] = Versions.App,
                ["os"] = Os,
                ["id"] = Id(),
            }.ToJsonString(Json.Compact);
            var address = new Uri(AppPaths.Service, "events");
            _ = Task.Run(async () =>
            {
                try
                {
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var response = await Client.PostAsync(address, content).ConfigureAwait(false);
                }
                catch (Exception) { }
            });
        }
        catch (Exception) { }
    }

    /// <summary>Called on every refresh tick; the day is kept on disk so a restart sends no second one.</summary>
    public static void Heartbeat()
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Read once: this runs on every refresh tick.
        var saved = Json.ReadObject(FilePath);
        if (Json.Bool(saved, "enabled") == false || Json.Str(saved, "heartbeat") == today) return;
        // Marked before the post, so an offline day is not retried every few seconds.
        Change(saved => saved["heartbeat"] = today);
        Send("heartbeat", null);
    }

    // One random id per install, made on the first event, so events group without naming anyone.
    private static string? Id() => Json.Str(Json.ReadObject(FilePath), "id")
        ?? Json.Str(Change(saved => saved["id"] ??= Guid.NewGuid().ToString("N")), "id");

    private static JsonObject Change(Action<JsonObject> change)
    {
        lock (Gate)
        {
            var saved = Json.ReadObject(FilePath) ?? [];
            change(saved);
            try
            {
                AppPaths.EnsureSupport();
                File.WriteAllText(FilePath, saved.ToJsonString(Json.Pretty));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return saved;
        }
    }
}
