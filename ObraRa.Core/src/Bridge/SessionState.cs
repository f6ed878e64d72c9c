namespace ObraRa.Core.Bridge;

/// <summary>
/// How the plugin stands, as the session shows it.
/// </summary>
public enum SessionState
{
    /// <summary>Answering this session.</summary>
    Live,

    /// <summary>Sleeping.</summary>
    Stale,

    /// <summary>Closed on purpose.</summary>
    Closed,

    /// <summary>No answer.</summary>
    Gone,
}
