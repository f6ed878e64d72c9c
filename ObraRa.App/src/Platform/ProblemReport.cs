using System.Runtime.InteropServices;
using ObraRa.Core;

namespace ObraRa.App.Platform;

/// <summary>The facts a support question needs, as plain text the user reads before sending.</summary>
public static class ProblemReport
{
    /// <summary>
    /// Every field has a default, so a missing fact prints as none or as empty text.
    /// </summary>
    public sealed class Facts
    {
        public string? PanelInstalled { get; init; }
        public string? PanelBundled { get; init; }
        public string PanelLinked { get; init; } = "";
        public IReadOnlyList<string> FigmaFiles { get; init; } = [];
        public int? FigmaPlugin { get; init; }
        public string Bridge { get; init; } = "";
        public string License { get; init; } = "";
        public IReadOnlyList<string> Ai { get; init; } = [];
        public string? LastImport { get; init; }
        public IReadOnlyList<string> Notices { get; init; } = [];
    }

    /// <summary>
    /// One fact per line, in a fixed order; every line is printed even when its value is none.
    /// </summary>
    public static string Text(Facts facts) => string.Join(Environment.NewLine,
        "ObraRa problem report",
        $"Created: {DateTimeOffset.Now:yyyy-MM-dd HH:mm zzz}",
        $"App: {Versions.App} on {RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}",
        $"After Effects panel: installed {facts.PanelInstalled ?? "none"}, bundled {facts.PanelBundled ?? "none"}, {facts.PanelLinked}",
        $"Figma files: {List(facts.FigmaFiles)}",
        $"Figma plugin files: {(facts.FigmaPlugin is { } v ? "version " + v : "not prepared")}",
        $"Figma link: {facts.Bridge}",
        $"License: {facts.License}",
        $"AI connected: {List(facts.Ai)}",
        $"Last import: {facts.LastImport ?? "none"}",
        $"Messages: {List(facts.Notices)}");

    /// <summary>
    /// Example: ["a", "b"] gives "a, b"; an empty list gives "none".
    /// </summary>
    private static string List(IReadOnlyList<string> items) => items.Count == 0 ? "none" : string.Join(", ", items);

    /// <summary>Writes the report into a new dated folder the user can attach; null when it cannot be written.</summary>
    public static string? Save(string text)
    {
        // Seconds keep two reports made in the same minute apart; dots replace colons, which
        // Windows file names do not allow.
        var folder = Path.Combine(AppPaths.Support, "Reports", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "report.txt"), text);
            // Returns the folder, not the file, so the caller can open it for attaching.
            return folder;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Subject and body are percent-encoded, so line breaks, spaces and ampersands survive in the
    /// mail address.
    /// </summary>
    public static string MailUrl(string text) =>
        $"mailto:info@studio.example?subject={Uri.EscapeDataString("ObraRa problem report")}&body={Uri.EscapeDataString(text)}";
}
