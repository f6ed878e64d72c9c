using System.Text.Json.Nodes;

namespace ObraRa.Core.AfterEffects;

/// <summary>What the app ships with, as described by its bundle.json.</summary>
public sealed record BundleInfo(
    string? PanelVersion,
    string? PanelFile,
    int? FigmaVersion,
    string? FigmaFolder,
    string? PremiereVersion = null,
    string? PremiereFile = null,
    string? PremiereServer = null,
    string? PremiereQeVersion = null,
    string? PremiereQeFile = null)
{
    /// <summary>The bundle description shipped with this app, or null if there is none.</summary>
    public static BundleInfo? Current => Parse(Json.ReadObject(Path.Combine(AppPaths.Bundled, "bundle.json")));

    /// <summary>Reads a bundle description, or returns null for a missing one.</summary>
    public static BundleInfo? Parse(JsonObject? obj)
    {
        if (obj == null) return null;

        // Any missing section gives null, and the Json helpers are passed those nulls, so a
        // partial bundle.json yields null fields rather than an error.
        var figma = Json.Obj(obj, "figma");
        var afterEffects = Json.Obj(obj, "afterEffects");
        var premiere = Json.Obj(obj, "premiere");
        // The qe section is read from inside premiere, not from the top level.
        var qe = Json.Obj(premiere, "qe");

        var panelVersion = Json.Str(afterEffects, "version");
        var panelFile = Json.Str(afterEffects, "file");
        var figmaVersion = Json.Num(figma, "version");

        return new BundleInfo(
            panelVersion,
            panelFile,
            figmaVersion.HasValue ? (int)figmaVersion.Value : null,
            Json.Str(figma, "folder"),
            Json.Str(premiere, "version"),
            Json.Str(premiere, "file"),
            Json.Str(premiere, "server"),
            Json.Str(qe, "version"),
            Json.Str(qe, "file"));
    }
}
