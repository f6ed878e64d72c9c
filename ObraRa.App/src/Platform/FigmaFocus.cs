using System.Diagnostics;
using System.Runtime.InteropServices;
using ObraRa.Core.Bridge;

namespace ObraRa.App.Platform;

/// <summary>
/// Raises Figma while its plugin works, because Figma throttles a plugin in the background. Only
/// Windows lets this process move another app's window; elsewhere it does nothing.
/// </summary>
public static class FigmaFocus
{
    public static IFigmaFocus Create() => OperatingSystem.IsWindows() ? new WindowFocus("Figma") : new NoFocus();

    /// <summary>After a Figma import lands, After Effects comes forward where the result is.</summary>
    public static void AfterEffectsForward()
    {
        if (OperatingSystem.IsWindows())
        {
            new WindowFocus("AfterFX").BringForward();
        }
    }

    private sealed class NoFocus : IFigmaFocus
    {
        public void BringForward() { }
        public void Restore() { }
    }

    private sealed class WindowFocus(string process) : IFigmaFocus
    {
        private nint previous;

        public void BringForward()
        {
            var window = MainWindow();
            var current = GetForegroundWindow();
            if (window == 0 || window == current)
            {
                return;
            }
            previous = current;
            if (IsIconic(window))
            {
                ShowWindow(window, SW_RESTORE);
            }
            SetForegroundWindow(window);
        }

        public void Restore()
        {
            // Only while our window is still in front: the user may have moved on meanwhile.
            if (previous != 0 && GetForegroundWindow() == MainWindow())
            {
                SetForegroundWindow(previous);
            }
            previous = 0;
        }

        private nint MainWindow() =>
            Process.GetProcessesByName(process).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != 0);
    }

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint window);
}
