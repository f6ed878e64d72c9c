namespace ObraRa.Core.Bridge;

/// <summary>
/// Places the Figma application above the host, and returns it afterwards.
/// </summary>
public interface IFigmaFocus
{
    /// <summary>Raises Figma above the host.</summary>
    void BringForward();

    /// <summary>Returns Figma to where it was before this process moved it.</summary>
    void Restore();
}
