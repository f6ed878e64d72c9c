using ObraRa.Core.AI;

namespace ObraRa.App.ViewModels;

/// <summary>One assistant's connection row on the AI and Premiere tabs.</summary>
public sealed class AIRow(AIEngine engine) : Observable
{
    /// <summary>
    /// Starts as not installed until the first refresh sets the real link.
    /// </summary>
    private AILink link = AILink.NotInstalled;
    private bool busy;

    public AIEngine Engine { get; } = engine;
    public string Title => Engine == AIEngine.Claude ? "Claude Code" : "Codex";

    public AILink Link
    {
        get => link;
        set
        {
            // Only a real change raises the derived properties.
            if (Set(ref link, value))
            {
                RaiseRow();
            }
        }
    }

    public bool Busy
    {
        get => busy;
        set
        {
            if (Set(ref busy, value))
            {
                RaiseRow();
            }
        }
    }

    /// <summary>
    /// Busy overrides every link state, so the dot shows work in progress while connecting.
    /// </summary>
    public CheckState State => Busy ? CheckState.Working : Link switch
    {
        AILink.Connected => CheckState.Ok,
        AILink.NotInstalled => CheckState.Idle,
        _ => CheckState.Attention,
    };

    /// <summary>
    /// The fallback arm covers Connected.
    /// </summary>
    public string Status => Busy ? "Connecting…" : Link switch
    {
        AILink.NotInstalled => "Not installed",
        AILink.AppNotOpened => "Open the Code tab in the Claude app once",
        AILink.PanelMissing => "Install the After Effects panel first",
        AILink.Disconnected => "Not connected",
        AILink.Outdated => "Connection needs an update",
        _ => "Connected",
    };

    /// <summary>Only a link that can be written now offers the button; the other states name their own next step.</summary>
    public bool HasAction => Link is AILink.Disconnected or AILink.Outdated;
    /// <summary>
    /// Outdated offers Update; Disconnected offers Connect.
    /// </summary>
    public string ActionText => Busy ? "Connecting…" : Link == AILink.Outdated ? "Update" : "Connect";

    /// <summary>
    /// All four derived properties depend on both Link and Busy, so both setters raise all of them.
    /// </summary>
    private void RaiseRow()
    {
        Raise(nameof(State));
        Raise(nameof(Status));
        Raise(nameof(HasAction));
        Raise(nameof(ActionText));
    }
}
