/*
 * Immutable record of app, plugin, key and panel state, with one computed flag that compares
 * bundled versions against installed ones.
 */
namespace ObraRa.Core.Premiere;

public sealed record PremiereStatus
{
    public bool AppInstalled { get; init; }
    public bool AppRunning { get; init; }
    public string? PluginVersion { get; init; }
    public bool PluginChecked { get; init; }
    public string? BundledVersion { get; init; }
    public bool KeySaved { get; init; }
    public double? PanelSeen { get; init; }
    public string? QeVersion { get; init; }
    public string? QeBundled { get; init; }

    /// <summary>
    /// False whenever PluginVersion is null, whatever the QE pair holds; otherwise true if either
    /// bundled value counts as newer than its installed counterpart, with the bundled value passed
    /// first.
    /// </summary>
    public bool UpdateAvailable =>
        PluginVersion != null && (
            Versions.IsNewer(BundledVersion, PluginVersion) ||
            Versions.IsNewer(QeBundled, QeVersion));
}
