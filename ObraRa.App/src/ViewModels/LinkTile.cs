namespace ObraRa.App.ViewModels;

/// <summary>One tile of the nav rail: which tab it opens and how that link stands.</summary>
public sealed class LinkTile(MainTab tab, string title) : Observable
{
    private string value = "";
    private CheckState state = CheckState.Idle;
    private bool selected;

    public MainTab Tab { get; } = tab;
    public string Title { get; } = title;

    public string Value
    {
        get => value;
        set => Set(ref this.value, value);
    }

    public CheckState State
    {
        get => state;
        set => Set(ref state, value);
    }

    public bool Selected
    {
        get => selected;
        set => Set(ref selected, value);
    }
}
