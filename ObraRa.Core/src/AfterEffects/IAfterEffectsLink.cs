using System.Text.Json.Nodes;

namespace ObraRa.Core.AfterEffects;

/// <summary>A reached bridge installed into the After Effects panel.</summary>
public interface IAfterEffectsLink
{
    /// <summary>Reads the panel's health and version.</summary>
    Task<PanelHealth> Health();

    /// <summary>Runs a tool and returns the structured content.</summary>
    Task<JsonObject> Call(string tool, JsonObject args, TimeSpan? timeout = null);
}
