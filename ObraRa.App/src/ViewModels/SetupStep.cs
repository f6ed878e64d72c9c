namespace ObraRa.App.ViewModels;

/// <summary>One step of a setup checklist; its place in the list is filled in by the checklist.</summary>
public sealed class SetupStep(string key, string label, bool done)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public bool IsDone { get; } = done;
    public string? Detail { get; set; }
    public string? ActionTitle { get; set; }
    public Action? Run { get; set; }

    public int Number { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsNotLast { get; set; }

    public string Glyph => IsDone ? "✓" : Number.ToString();
    public bool HasHint => !string.IsNullOrEmpty(Detail);
    /// <summary>A done step needs nothing more, so its button goes away even when it has one.</summary>
    public bool HasAction => !IsDone && Run is not null && ActionTitle is not null;
}
