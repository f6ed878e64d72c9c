using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ObraRa.Core.AfterEffects;

namespace ObraRa.Core.AI;

/// <summary>
/// Links Claude Code and Codex to ObraRa's tools through the MCP entries in their own configuration
/// files, and keeps a few lines of standing rules in their instruction files.
/// </summary>
public static class AISetup
{
    private const string Tools = "obrara", PremiereTools = "obrara-premiere";

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static string ClaudeConfig => Path.Combine(Home, ".claude.json");
    private static string CodexConfig => Path.Combine(Home, ".codex", "config.toml");

    /// <summary>The node ObraRa installed, else one on PATH, else null.</summary>
    public static string? Node() =>
        NodeRuntime.Installed ?? (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, OperatingSystem.IsWindows() ? "node.exe" : "node"))
            .FirstOrDefault(File.Exists);

    public static AILink Link(AIEngine engine, AfterEffectsStatus status) =>
        Absent(engine) ?? (status.InstalledVersion is null ? AILink.PanelMissing : Entry(engine, Tools, ToolsScript(status)));

    public static AILink PremiereLink(AIEngine engine) => Absent(engine) ?? Entry(engine, PremiereTools, PremiereServer());

    public static async Task Connect(AIEngine engine, AfterEffectsStatus status)
    {
        if (status.InstalledVersion is null)
            throw new AfterEffectsException("Install the After Effects panel first, the AI tools come with it. Then connect again.");
        if (ToolsScript(status) is not { } script || !File.Exists(script))
            throw new AfterEffectsException("The installed After Effects panel has no AI tools. Install the panel again on the After Effects tab, then connect again.");
        await Register(engine, Tools, script).ConfigureAwait(false);
    }

    public static async Task ConnectPremiere(AIEngine engine)
    {
        if (PremiereServer() is not { } server || !File.Exists(server))
            throw new AfterEffectsException("This copy of ObraRa is missing its Premiere tools. Download ObraRa again and install it once more.");
        await Register(engine, PremiereTools, server).ConfigureAwait(false);
    }

    public static void WriteRules(AIEngine engine, AIRules rules = AIRules.AfterEffects) => Rules(engine, rules, write: true);

    public static void RemoveRules(AIEngine engine, AIRules rules = AIRules.AfterEffects) => Rules(engine, rules, write: false);

    public static string? ClaudeBundle(AfterEffectsStatus status) =>
        status.InstalledFolder is { } folder && Path.Combine(folder, "claude", "ObraRa.mcpb") is var bundle && File.Exists(bundle)
            ? bundle : null;

    private static string? ToolsScript(AfterEffectsStatus status) =>
        status.InstalledFolder is { } folder ? Path.Combine(folder, "mcp", "obrara-tools.js") : null;

    private static string? PremiereServer() =>
        BundleInfo.Current?.PremiereServer is { } server ? Path.Combine(AppPaths.Bundled, server) : null;

    /// <summary>Null once the engine is on this computer, else why it is not usable yet.</summary>
    private static AILink? Absent(AIEngine engine) => engine switch
    {
        AIEngine.Claude when File.Exists(ClaudeConfig) || Directory.Exists(Path.Combine(Home, ".claude")) || OnPath("claude") => null,
        AIEngine.Claude => ClaudeApp() ? AILink.AppNotOpened : AILink.NotInstalled,
        _ => Directory.Exists(Path.Combine(Home, ".codex")) || OnPath("codex") ? null : AILink.NotInstalled,
    };

    // Windows installs the app per user, macOS in either Applications folder. Linux has no official
    // build; the community ones keep the app's folder under ~/.config/Claude.
    private static bool ClaudeApp() =>
        OperatingSystem.IsWindows()
            ? Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude"))
            : OperatingSystem.IsMacOS()
                ? Directory.Exists("/Applications/Claude.app") || Directory.Exists(Path.Combine(Home, "Applications", "Claude.app"))
                : Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"));

    // npm puts .cmd launchers on Windows' PATH, installers put .exe files.
    private static bool OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => (OperatingSystem.IsWindows() ? [".exe", ".cmd"] : new[] { "" })
                .Any(ext => File.Exists(Path.Combine(dir, name + ext))));

    private static AILink Entry(AIEngine engine, string name, string? script) =>
        (engine == AIEngine.Claude ? ClaudeEntry(name) : CodexEntry(name)) switch
        {
            null => AILink.Disconnected,
            [var command, .. var args] when script is not null && args.Contains(script) && File.Exists(script) && File.Exists(command)
                => AILink.Connected,
            _ => AILink.Outdated,
        };

    /// <summary>The entry as [command, ..args], or null when there is none.</summary>
    private static string[]? ClaudeEntry(string name) =>
        Json.Obj(Json.Obj(Json.ReadObject(ClaudeConfig), "mcpServers"), name) is { } entry
            ? [Json.Str(entry, "command") ?? "", .. Json.Arr(entry, "args")?.Select(a => a?.ToString() ?? "") ?? []]
            : null;

    private static string[]? CodexEntry(string name)
    {
        string[] lines;
        try { lines = File.ReadAllText(CodexConfig).Split('\n'); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        var (start, end) = Table(lines, name);
        if (start < 0) return null;
        var table = string.Join("\n", lines[(start + 1)..end]);
        var command = Regex.Match(table, @"(?m)^\s*command\s*=\s*(" + TomlString + ")");
        var args = Regex.Match(table, @"(?m)^\s*args\s*=\s*\[([^\]]*)\]");
        return [command.Success ? Unquote(command.Groups[1].Value) : "",
            .. Regex.Matches(args.Groups[1].Value, TomlString).Select(m => Unquote(m.Value))];
    }

    private const string TomlString = @"""(?:[^""\\]|\\.)*""|'[^']*'";

    // Paths need only \\ and \" undone; this never throws on an escape a person typed wrong.
    private static string Unquote(string toml) =>
        toml[0] == '\'' ? toml[1..^1] : Regex.Replace(toml[1..^1], @"\\(.)", "$1");

    private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>The line range of [mcp_servers.name], header included, without the blank lines
    /// that part it from the next table.</summary>
    private static (int Start, int End) Table(IList<string> lines, string name)
    {
        var start = 0;
        while (start < lines.Count && lines[start].Trim() != $"[mcp_servers.{name}]") start++;
        if (start == lines.Count) return (-1, -1);
        var end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
        while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
        return (start, end);
    }

    private static async Task Register(AIEngine engine, string name, string script)
    {
        var node = Node() ?? await NodeRuntime.Install().ConfigureAwait(false);
        var file = engine == AIEngine.Claude ? ClaudeConfig : CodexConfig;
        try
        {
            if (engine == AIEngine.Claude) WriteClaude(name, node, script);
            else WriteCodex(name, node, script);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new AfterEffectsException($"ObraRa could not write {file} ({e.Message}). Make sure the file is not read-only, then connect again.");
        }
    }

    private static void WriteClaude(string name, string node, string script)
    {
        // A file that is there but does not read as JSON is the user's to mend; writing over it
        // would lose everything else Claude Code keeps in it.
        var config = !File.Exists(ClaudeConfig) ? [] : Json.ReadObject(ClaudeConfig)
            ?? throw new AfterEffectsException($"{ClaudeConfig} could not be read, so ObraRa leaves it untouched. Repair it, then connect again.");
        if (Json.Obj(config, "mcpServers") is not { } servers) config["mcpServers"] = servers = [];
        servers[name] = new JsonObject { ["type"] = "stdio", ["command"] = node, ["args"] = new JsonArray(script) };
        File.WriteAllText(ClaudeConfig, config.ToJsonString(Json.Pretty));
    }

    private static void WriteCodex(string name, string node, string script)
    {
        var text = File.Exists(CodexConfig) ? File.ReadAllText(CodexConfig) : "";
        var lines = text.Split('\n').ToList();
        string[] table = [$"[mcp_servers.{name}]", "command = " + Quote(node), $"args = [{Quote(script)}]"];
        var (start, end) = Table(lines, name);
        if (start >= 0)
        {
            lines.RemoveRange(start, end - start);
            lines.InsertRange(start, table);
            text = string.Join("\n", lines);
        }
        else
        {
            text += (text.Length == 0 || text.EndsWith('\n') ? "" : "\n") + (text.Trim().Length > 0 ? "\n" : "") + string.Join("\n", table) + "\n";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(CodexConfig)!);
        File.WriteAllText(CodexConfig, text);
    }

    // Called from a refresh with nothing around it to catch a throw; a rules file that cannot be
    // written costs the assistant only its hint, so that failure is let go.
    private static void Rules(AIEngine engine, AIRules rules, bool write)
    {
        var file = engine == AIEngine.Claude ? Path.Combine(Home, ".claude", "CLAUDE.md") : Path.Combine(Home, ".codex", "AGENTS.md");
        var tag = rules == AIRules.Premiere ? "obrara:premiere" : "obrara:after-effects";
        var (open, close) = ($"<!-- {tag} -->", $"<!-- /{tag} -->");
        try
        {
            var text = File.Exists(file) ? File.ReadAllText(file) : "";
            var start = text.IndexOf(open, StringComparison.Ordinal);
            var end = start < 0 ? -1 : text.IndexOf(close, start, StringComparison.Ordinal);
            if (end >= 0)
            {
                end += close.Length;
                if (end < text.Length && text[end] == '\n') end++;
                text = text.Remove(start, end - start);
            }
            else if (!write) return;
            if (write)
            {
                var at = end >= 0 ? start : text.Length;
                var pad = at == text.Length && text.Length > 0 && !text.EndsWith('\n') ? "\n" : "";
                text = text.Insert(at, $"{pad}{open}\n{RulesText(rules)}\n{close}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static string RulesText(AIRules rules) => rules switch
    {
        AIRules.Premiere =>
            "ObraRa's Premiere Pro tools are connected as the MCP server `obrara-premiere`. When the user asks about "
            + "their Premiere Pro project or wants something changed in it, use these tools: they read and change the open "
            + "project directly. They work while Premiere Pro is open with the ObraRa plugin (Window, UXP Plugins, ObraRa).",
        _ =>
            "ObraRa's After Effects tools are connected as the MCP server `obrara`. When the user asks about their "
            + "After Effects project or wants something built or changed in it, use these tools: they read the open project "
            + "and create compositions, layers and animation in it directly. They work while After Effects is open with "
            + "the ObraRa panel (Window, Extensions, ObraRa).",
    };
}
