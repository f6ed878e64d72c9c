using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace ObraRa.App.Platform;

public static class Clipboard
{
    /// <summary>Puts text on the system clipboard through the main window; without a window there is no clipboard to reach.</summary>
    public static void SetText(string text)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
        {
            _ = window.Clipboard?.SetTextAsync(text);
        }
    }
}
