using ObraRa.Core.Imports;

namespace ObraRa.App.ViewModels;

/// <summary>One import as the Figma tab lists it. Rows are rebuilt on every change, so nothing here notifies.</summary>
public sealed class ImportRow(ImportSummary summary)
{
    public ImportSummary Summary { get; } = summary;

    public CheckState State => Summary.State switch
    {
        ImportState.Done => CheckState.Ok,
        ImportState.Failed => CheckState.Attention,
        _ => CheckState.Working,
    };

    public string Title => Summary.Frames.Count switch
    {
        0 => Summary.FileName,
        1 => $"{Summary.FileName}: {Summary.Frames[0]}",
        var n => $"{Summary.FileName}: {n} frames",
    };

    public string Detail => $"{AppModel.Relative(Summary.Created)}, from {Summary.Origin}"
        + (Summary.Message is { Length: > 0 } message ? ". " + message : "");

    public bool CanReveal => Summary.Folder is not null;
}
