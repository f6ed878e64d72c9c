/*
 * Holds the bridge's listening state, error, sessions, job count and pause and port flags, with a
 * live-session view.
 */
namespace ObraRa.Core.Bridge;

public sealed record BridgeSnapshot(
    bool Listening,
    string? Error,
    IReadOnlyList<BridgeSession> Sessions,
    DateTimeOffset? LastClientRequest,
    int JobsRun,
    bool Paused = false,
    bool PortBlocked = false)
{
    /// <summary>
    /// Re-filters Sessions on each enumeration, yielding only sessions whose state is Live.
    /// </summary>
    public IEnumerable<BridgeSession> LiveSessions => Sessions.Where(s => s.State == SessionState.Live);
}
