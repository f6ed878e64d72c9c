using ObraRa.Core.Bridge;

namespace ObraRa.App.Platform;

// SKELETON: to be written, one file per class.
public static class Shell
{
    public static void Open(string target) { }
    public static void Reveal(string path) { }
}

public static class Clipboard
{
    public static void SetText(string text) { }
}

public static class FigmaPlugin
{
    public static string? BundledFolder => null;
    public static int? BundledVersion => null;
    public static string LocalManifest => "";
    public static int? LocalVersion => null;
    public static bool LocalUpdateAvailable => false;
    public static string InstallLocally() => throw new NotImplementedException();
    public static bool FigmaInstalled => false;
    public static bool FigmaRunning => false;
    public static void OpenFigma() { }
}

public static class FigmaFocus
{
    public static IFigmaFocus Create() => throw new NotImplementedException();
    public static void AfterEffectsForward() { }
}

public static class LoginItem
{
    public static bool IsEnabled => false;
    public static void Set(bool enabled) => throw new PlatformNotSupportedException();
}

public static class UserSession
{
    public static bool IsActive => true;
}

public static class AfterEffectsApp
{
    public static void Open() { }
}

public static class ProblemReport
{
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

    public static string Text(Facts facts) => "";
    public static string? Save(string text) => null;
    public static string MailUrl(string text) => "";
}

public sealed class UpdateService
{
    public bool CanUpdate => false;
    public DateTimeOffset? LastCheck { get; private set; }
    public string? PendingVersion { get; private set; }
    public string? LastError { get; private set; }
    public Task<bool> CheckAndDownload() => Task.FromResult(false);
    public void InstallNow(bool relaunch, Action quit) { }
}
