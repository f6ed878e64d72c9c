using System.Text;
using System.Text.Json.Nodes;

namespace ObraRa.Core.Licensing;

/// <summary>Asks the license server about a key and keeps its answer in license.json.</summary>
public static class LicenseService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string File => Path.Combine(AppPaths.Support, "license.json");

    // Kept apart from license.json, so this computer keeps its id across a sign-out.
    private static string InstanceFile => Path.Combine(AppPaths.Support, "instance-id");

    public static TimeSpan CheckEvery => TimeSpan.FromDays(1);

    public static LicenseState Load() => Json.ReadObject(File) is { } saved
        ? new(Json.Str(saved, "key") ?? "", Json.Str(saved, "status") ?? "", Json.Str(saved, "plan") ?? "",
            Json.Str(saved, "email") ?? "", Json.Num(saved, "checkedAt") ?? 0)
        : LicenseState.Free;

    public static async Task<LicenseState> Activate(string key) => Save(await Post("activate", key));

    public static async Task<LicenseState> Validate(LicenseState state) => Save(await Post("validate", state.Key));

    /// <summary>
    /// Never throws: this computer is signed out whatever the server says, so a dead connection
    /// cannot leave the key stuck here or the caller waiting.
    /// </summary>
    public static async Task<LicenseState> Deactivate(LicenseState state)
    {
        // A failed post only leaves the server counting this computer a while longer.
        try { if (state.Key.Length > 0) await Post("deactivate", state.Key); }
        catch (Exception) { }
        try { System.IO.File.Delete(File); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return LicenseState.Free;
    }

    private static async Task<LicenseState> Post(string action, string key)
    {
        var body = new JsonObject { ["key"] = key, ["instance"] = Instance() }.ToJsonString(Json.Compact);
        JsonObject answer;
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Client.PostAsync(new Uri(AppPaths.Service, "license/" + action), content).ConfigureAwait(false);
            // A refusal (4xx) carries a status and is a verdict; a server fault is none.
            if ((int)response.StatusCode >= 500)
                throw new LicenseException("The license server has a problem right now. Try again later.");
            answer = Json.ParseObject(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new LicenseException("The license server cannot be reached. Check the internet connection and try again.");
        }
        if (Json.Str(answer, "status") is not { Length: > 0 } status)
            throw new LicenseException("The license server's answer could not be read. Try again later.");
        return new(key, status, Json.Str(answer, "plan") ?? "", Json.Str(answer, "email") ?? "",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static LicenseState Save(LicenseState state)
    {
        try
        {
            AppPaths.EnsureSupport();
            // Moved into place whole, as the companion window reads this file whenever it changes.
            var tmp = File + "." + Environment.ProcessId + ".tmp";
            System.IO.File.WriteAllText(tmp, new JsonObject
            {
                ["key"] = state.Key,
                ["status"] = state.Status,
                ["plan"] = state.Plan,
                ["email"] = state.Email,
                ["checkedAt"] = state.CheckedAt,
            }.ToJsonString(Json.Pretty));
            System.IO.File.Move(tmp, File, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new LicenseException($"The license could not be saved on this computer: {e.Message}");
        }
        return state;
    }

    private static string Instance()
    {
        try
        {
            var saved = System.IO.File.Exists(InstanceFile) ? System.IO.File.ReadAllText(InstanceFile).Trim() : "";
            if (saved.Length > 0) return saved;
            var id = Guid.NewGuid().ToString("N");
            AppPaths.EnsureSupport();
            System.IO.File.WriteAllText(InstanceFile, id);
            return id;
        }
        // An id that could not be kept still serves this one call; Save reports the disk.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Guid.NewGuid().ToString("N"); }
    }
}
