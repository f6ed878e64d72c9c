using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ObraRa.App.ViewModels;
using ObraRa.App.Views;

namespace ObraRa.App;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // A test host brings no desktop lifetime; it only needs the theme and resources of App.axaml.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            var model = new AppModel(preview: args.Contains("--preview"));
            if (model.IsPreview && args.Contains("--fresh"))
            {
                model.LoadFreshPreview();
            }
            var window = new MainWindow { DataContext = model };
            // The saved licence is checked again at start and whenever the window comes forward;
            // RefreshLicense itself decides whether it is due. A preview has no licence to check.
            if (!model.IsPreview)
            {
                model.RefreshLicense();
                window.Activated += (_, _) => model.RefreshLicense();
            }
            model.WindowOpen = () => window.IsVisible;
            model.Quit = () => desktop.Shutdown();
            // The Figma link lives in this process, so closing the window only hides it; the tray
            // brings it back or quits.
            window.Closing += (_, e) =>
            {
                if (e.CloseReason == WindowCloseReason.WindowClosing)
                {
                    e.Cancel = true;
                    window.Hide();
                }
            };
            desktop.Exit += (_, _) => model.Dispose();
            desktop.MainWindow = window;
            TrayIcon.SetIcons(this, [Tray(window, desktop)]);
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static TrayIcon Tray(Window window, IClassicDesktopStyleApplicationLifetime desktop)
    {
        void ShowWindow()
        {
            window.Show();
            window.Activate();
        }
        var open = new NativeMenuItem("Open ObraRa");
        open.Click += (_, _) => ShowWindow();
        var quit = new NativeMenuItem("Quit ObraRa");
        quit.Click += (_, _) => desktop.Shutdown();
        var tray = new TrayIcon { Icon = new WindowIcon(Dot()), ToolTipText = "ObraRa", Menu = [open, quit] };
        tray.Clicked += (_, _) => ShowWindow();
        return tray;
    }

    /// <summary>A placeholder mark, drawn here so the app ships no image file: a blue disc.</summary>
    private static Bitmap Dot()
    {
        const int size = 32;
        var bitmap = new WriteableBitmap(new PixelSize(size, size), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        var pixels = new int[size * size];
        for (var i = 0; i < pixels.Length; i++)
        {
            double dx = i % size - 15.5, dy = i / size - 15.5;
            pixels[i] = dx * dx + dy * dy <= 14 * 14 ? unchecked((int)0xFF3B82F6) : 0;
        }
        Marshal.Copy(pixels, 0, buffer.Address, pixels.Length);
        return bitmap;
    }
}
