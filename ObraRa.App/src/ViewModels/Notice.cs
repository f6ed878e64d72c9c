namespace ObraRa.App.ViewModels;

/// <summary>A one-line message under a section, coloured by its kind.</summary>
public sealed record Notice(NoticeKind Kind, string Text);
