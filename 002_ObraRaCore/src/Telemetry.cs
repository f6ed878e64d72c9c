using System.Text.Json.Nodes;

namespace ObraRa.Core;

// SKELETON: to be written.
public static class Telemetry
{
    public static bool Enabled { get; set; }
    public static void Send(string name, JsonObject? props) { }
    public static void Heartbeat() { }
}
