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

    /// <summary>The Claude app is installed, but its Code tab was never opened, so Claude Code is not there yet.</summary>
    AppNotOpened,

    /// <summary>The assistant is there, but the After Effects panel that carries the tools is not installed.</summary>
    PanelMissing,

    /// <summary>The assistant has no ObraRa entry in its configuration.</summary>
    Disconnected,

    /// <summary>An ObraRa entry is there, but it no longer points at the current tools and node.</summary>
    Outdated,

    /// <summary>The entry points at the current tools and a node that exists.</summary>
    Connected,
}
