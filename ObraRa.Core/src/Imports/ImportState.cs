namespace ObraRa.Core.Imports;

/// <summary>
/// Where an import sits in its lifecycle.
/// </summary>
public enum ImportState
{
    /// <summary>Still collecting.</summary>
    Collecting,

    /// <summary>Ready and waiting its turn.</summary>
    Queued,

    /// <summary>Being saved.</summary>
    Saving,

    /// <summary>Waiting.</summary>
    Waiting,

    /// <summary>Being built.</summary>
    Building,

    /// <summary>Finished.</summary>
    Done,

    /// <summary>Failed.</summary>
    Failed,
}
