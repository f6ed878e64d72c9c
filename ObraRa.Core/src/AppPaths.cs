namespace ObraRa.Core;

/// <summary>Where ObraRa and the applications it links keep their files.</summary>
public static class AppPaths
{
    // Without DoNotVerify a folder that does not exist yet (~/.config on a fresh account) reads as
    // "", and every path below would land in the working folder.
    private static string Folder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    private static string AppData => Folder(Environment.SpecialFolder.ApplicationData);

    private static string Home => Folder(Environment.SpecialFolder.UserProfile);

    /// <summary>ObraRa's own folder under the user's application data.</summary>
    public static string Support => Path.Combine(AppData, "ObraRa");

    public static void EnsureSupport() => Directory.CreateDirectory(Support);

    /// <summary>What the installer lays beside the binaries: bundle.json and the packages it names.</summary>
    public static string Bundled => Path.Combine(AppContext.BaseDirectory, "Bundled");

    public static string Documents => Folder(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } docs
        ? docs : Home;

    /// <summary>Adobe's CEP extensions folder for this user.</summary>
    public static string UserExtensions => OperatingSystem.IsMacOS()
        ? Path.Combine(Home, "Library", "Application Support", "Adobe", "CEP", "extensions")
        : Path.Combine(AppData, "Adobe", "CEP", "extensions");

    /// <summary>Adobe's CEP extensions folder for every user of the computer.</summary>
    public static string SystemExtensions => OperatingSystem.IsWindows()
        ? Path.Combine(Folder(Environment.SpecialFolder.CommonProgramFilesX86), "Adobe", "CEP", "extensions")
        : OperatingSystem.IsMacOS()
            ? "/Library/Application Support/Adobe/CEP/extensions"
            : Path.Combine(Folder(Environment.SpecialFolder.CommonApplicationData), "Adobe", "CEP", "extensions");

    /// <summary>The {port, token} file the After Effects panel writes when it starts listening.</summary>
    public static string AfterEffectsBridgeFile => Path.Combine(Support, "after-effects-bridge.json");

    /// <summary>The {port, token} file the Figma bridge writes for the agents' CLI.</summary>
    public static string FigmaBridgeFile => Path.Combine(Support, "figma-bridge.json");

    /// <summary>Fixed, because the Figma plugin's manifest allows exactly this address.</summary>
    public const int FigmaPort = 47615;

    public static string ImportSettingsFile => Path.Combine(Support, "import-settings.json");

    /// <summary>The base address of ObraRa's web service (licences, updates, events), with its slash.</summary>
    public static Uri Service =>
        new(Environment.GetEnvironmentVariable("OBRARA_SERVICE_URL") is { Length: > 0 } over
            ? over.TrimEnd('/') + "/"
            : "https://plugin-suite.example/api/");

    /// <summary>Checks the signature of the Premiere plugin's local key; only the publisher holds the private half.</summary>
    public const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbjYL2h3Jg113K9W8Bv/Dq3GeiHEq
        G1bu57AF8xgdIT4vL+shTWlbNc9RK/9Ri0hip/L9RDYHOKeF0wCMhd4Y7w==
        -----END PUBLIC KEY-----
        """;
}
