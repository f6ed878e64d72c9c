namespace ObraRa.Core.Bridge;

/// <summary>
/// One browser tab with the plugin loaded.
/// </summary>
public sealed record BridgeSession(
    string Id,
    SessionState State,
    string FileName,
    string Page,
    int SelectionCount,
    int PluginVersion,
    string PluginKind,
    DateTimeOffset LastSeen,
    bool FigmaHidden = false)
{
    /// <summary>
    /// Any kind other than "community", including an empty string, counts as the agent plugin.
    /// </summary>
    public bool IsAgent => PluginKind != "community";

    public string PluginName => IsAgent ? "ObraRa Agent" : "ObraRa";
}
