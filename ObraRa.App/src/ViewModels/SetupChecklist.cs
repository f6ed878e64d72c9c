namespace ObraRa.App.ViewModels;

/// <summary>A setup guide as one card: its steps, the first open one marked as current.</summary>
public sealed class SetupChecklist
{
    private readonly Action copyPrompt;

    public SetupChecklist(string title, IReadOnlyList<SetupStep> steps, Action copyPrompt, Notice? notice, Action? hide)
    {
        Title = title;
        Steps = steps;
        Notice = notice;
        Hide = hide;
        this.copyPrompt = copyPrompt;
        var current = steps.FirstOrDefault(s => !s.IsDone);
        for (var i = 0; i < steps.Count; i++)
        {
            steps[i].Number = i + 1;
            steps[i].IsCurrent = ReferenceEquals(steps[i], current);
            steps[i].IsNotLast = i < steps.Count - 1;
        }
    }

    public string Title { get; }
    public IReadOnlyList<SetupStep> Steps { get; }
    public Notice? Notice { get; }
    public Action? Hide { get; }

    public string Progress => $"{Steps.Count(s => s.IsDone)} of {Steps.Count}";
    public bool Complete => Steps.All(s => s.IsDone);
    /// <summary>Only a finished guide is on screen by choice, so only that one can be put away.</summary>
    public bool CanHide => Complete;

    public void CopyPrompt() => copyPrompt();
}
