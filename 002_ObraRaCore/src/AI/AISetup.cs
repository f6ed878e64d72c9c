using ObraRa.Core.AfterEffects;

namespace ObraRa.Core.AI;

// SKELETON: to be written.
public static class AISetup
{
    /// <summary>The node ObraRa installed, else one on PATH, else null.</summary>
    public static string? Node() =>
        NodeRuntime.Installed ?? (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, OperatingSystem.IsWindows() ? "node.exe" : "node"))
            .FirstOrDefault(File.Exists);
    public static AILink Link(AIEngine engine, AfterEffectsStatus status) => throw new NotImplementedException();
    public static AILink PremiereLink(AIEngine engine) => throw new NotImplementedException();
    public static Task Connect(AIEngine engine, AfterEffectsStatus status) => throw new NotImplementedException();
    public static Task ConnectPremiere(AIEngine engine) => throw new NotImplementedException();
    public static void WriteRules(AIEngine engine, AIRules rules = AIRules.AfterEffects) => throw new NotImplementedException();
    public static void RemoveRules(AIEngine engine, AIRules rules = AIRules.AfterEffects) => throw new NotImplementedException();
    public static string? ClaudeBundle(AfterEffectsStatus status) => throw new NotImplementedException();
}
