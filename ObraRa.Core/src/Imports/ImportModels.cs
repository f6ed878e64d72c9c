/*
 * Keeps import preferences as JSON, along with the import summary record and the import exception
 * types. Settings are read from a saved file, merged over defaults, and written back with the same
 * two keys.
 */
using System.Text.Json.Nodes;

namespace ObraRa.Core.Imports;

public sealed record ImportSettings(string Layers = "flat", string Detail = "editable")
{
    public static ImportSettings Load()
    {
        var saved = Json.ReadObject(AppPaths.ImportSettingsFile);
        // When nothing is read, the defaults are returned. Otherwise the saved keys go through
        // Merged, so a stored layers value of "nested" still ends up as "flat".
        return saved is null ? new() : new ImportSettings().Merged(saved);
    }

    public void Save()
    {
        AppPaths.EnsureSupport();
        File.WriteAllText(AppPaths.ImportSettingsFile, ToJson().ToJsonString(Json.Pretty));
    }

    public ImportSettings Merged(JsonObject changes)
    {
        var next = this;
        var layers = Json.Str(changes, "layers");
        // Any other value, including null, keeps the current setting. This keeps Layers limited to
        // these two strings.
        if (layers is "flat" or "groups")
            next = next with { Layers = layers };
        var detail = Json.Str(changes, "detail");
        if (detail is "editable" or "simplified")
            next = next with { Detail = detail };
        return next;
    }

    public JsonObject ToJson() => new() { ["layers"] = Layers, ["detail"] = Detail };
}

public sealed record ImportSummary(
    string Id,
    DateTimeOffset Created,
    string Origin,
    string FileName,
    IReadOnlyList<string> Frames,
    string Mode,
    ImportState State,
    string? Message = null,
    string? Folder = null);

public sealed class ImportException(string message) : Exception(message);
public sealed class ImportWriteException(string message) : Exception(message);
