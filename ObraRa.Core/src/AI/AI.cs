namespace ObraRa.Core.AI;

/// <summary>Which assistant the chat speaks to.</summary>
public enum AIEngine
{
    /// <summary>
    /// The order of members fixes their underlying values; reordering changes any stored or
    /// compared numbers.
    /// </summary>
    Claude,
    Codex,
}

/// <summary>The domain instructions the assistant's conversation is made with.</summary>
public enum AIRules
{
    /// <summary>
    /// Adding a domain here means each place that switches on AIRules needs a matching case.
    /// </summary>
    AfterEffects,
    Premiere,
}

/// <summary>
/// How the assistant's connector link stands.
/// </summary>
public enum AILink
{
    /// <summary>No such app found on the computer.</summary>
    NotInstalled,

    /// <summary>The link reports this tool is unavailable.</summary>
    AppNotOpened,

    /// <summary>The application is open but no ObraRa panel has checked in.</summary>
    PanelMissing,

    /// <summary>Nothing is connected.</summary>
    Disconnected,

    /// <summary>The connector is known but not loaded.</summary>
    Outdated,

    /// <summary>The connector is loaded and answering.</summary>
    Connected,
}
