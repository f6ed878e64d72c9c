namespace ObraRa.Core.Bridge;

/// <summary>
/// How the plugin stands, as the session shows it.
/// </summary>
public enum SessionState
{
    /// <summary>Polling now, or heard from within the last 40 seconds.</summary>
    Live,

    /// <summary>Silent for less than 15 minutes; it still takes commands.</summary>
    Stale,

    /// <summary>Closed on purpose.</summary>
    Closed,

    /// <summary>Silent for 15 minutes or more.</summary>
    Gone,
}
