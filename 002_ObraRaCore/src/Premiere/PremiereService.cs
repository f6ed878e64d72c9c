namespace ObraRa.Core.Premiere;

// SKELETON: to be written.
public sealed class PremiereException(string message) : Exception(message);

public static class PremiereService
{
    public static bool Shipped => throw new NotImplementedException();
    public static string? LastNotice { get; private set; }
    public static bool AppInstalled() => throw new NotImplementedException();
    public static bool AppRunning() => throw new NotImplementedException();
    public static string? QeVersion() => throw new NotImplementedException();
    public static bool KeySaved() => throw new NotImplementedException();
    public static Task EnsureHub() => throw new NotImplementedException();
    public static void StopHub() => throw new NotImplementedException();
    public static Task<(string? Version, bool NeedsRepair)> PluginState() => throw new NotImplementedException();
    public static Task<double?> PanelSeen() => throw new NotImplementedException();
    public static Task Install() => throw new NotImplementedException();
    public static Task<bool> SaveKey(string key, string publicKeyPem) => throw new NotImplementedException();
    public static void RemoveKey() => throw new NotImplementedException();
}
