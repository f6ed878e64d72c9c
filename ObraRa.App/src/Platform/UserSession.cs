using System.Runtime.InteropServices;

namespace ObraRa.App.Platform;

public static class UserSession
{
    /// <summary>
    /// False while another Windows user has the screen (fast user switching), so their copy of
    /// ObraRa can take the Figma port. A remote desktop session also counts as not the console's.
    /// Other systems are always active.
    /// </summary>
    public static bool IsActive => !OperatingSystem.IsWindows()
        || !ProcessIdToSessionId((uint)Environment.ProcessId, out var session)
        || session == WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
}
