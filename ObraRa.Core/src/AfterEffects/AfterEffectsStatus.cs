namespace ObraRa.Core.AfterEffects;

public sealed record AfterEffectsStatus
{
    public bool AppInstalled { get; init; }
    public bool AppRunning { get; init; }
    public string? InstalledVersion { get; init; }
    public string? InstalledFolder { get; init; }
    /// <summary>True when the installed panel is a developer's linked copy; such a copy is never offered an update.</summary>
    public bool IsDeveloperCopy { get; init; }
    /// <summary>Version of a system-wide install, or null when there is none.</summary>
    public string? SystemWideVersion { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset value is not null.
    /// </summary>
    public IReadOnlyList<string> LegacyCopies { get; init; } = Array.Empty<string>();
    public string? BundledVersion { get; init; }
    public bool BridgeOnline { get; init; }
    public string? BridgeVersion { get; init; }
    /// <summary>
    /// A developer copy never reports an update, even when the bundled version is newer.
    /// </summary>
    public bool UpdateAvailable => !IsDeveloperCopy && Versions.IsNewer(BundledVersion, InstalledVersion);
}
