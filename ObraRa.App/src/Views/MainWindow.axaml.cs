/*
 * Code-behind for the main window: it installs item templates built in code onto its lists, then
 * routes button clicks to the AppModel held in DataContext. Most handlers forward to one model
 * method and quietly do nothing while DataContext is not an AppModel. Row-specific handlers take
 * the row from the clicked Button's Tag, so each template must bind Tag to the item it shows. The
 * static notices are only defined here, as shared messages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using ObraRa.App.Platform;
using ObraRa.App.ViewModels;

namespace ObraRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static readonly, so every user of these notices gets the same shared instance rather than a
    /// new one per window.
    /// </summary>
    public static readonly Notice DeveloperCopyNotice = new(
        NoticeKind.Info,
        "Git working copy found. ObraRa leaves this folder alone, so updates are yours to manage.");

    public static readonly Notice FigmaProNotice = new(
        NoticeKind.Info,
        "The Figma import is part of Pro. Add your license key in Settings.");

    public static readonly Notice PremiereProNotice = new(
        NoticeKind.Info,
        "ObraRa for Premiere is part of Pro. Add your license key in Settings.");

    public static readonly Notice OutdatedPluginNotice = new(
        NoticeKind.Info,
        "A newer build of ObraRa Agent is ready. Close the plugin in Figma and run it again.");

    public MainWindow()
    {
        // Must run before the assignments below, because TileRail, LinkedFileList and ImportList
        // are only set once the XAML has loaded.
        InitializeComponent();
        // The templates are built in code (MainWindow.Templates), which XAML cannot call.
        TileRail.ItemsPanel = CreateTilePanelTemplate();
        TileRail.ItemTemplate = CreateTileTemplate();
        LinkedFileList.ItemTemplate = CreateOkLineTemplate();
        ImportList.ItemTemplate = CreateImportTemplate();
    }

    /// <summary>
    /// Re-read from DataContext on each access, so handlers follow a later DataContext swap; it is
    /// null while DataContext is unset or holds another type.
    /// </summary>
    private AppModel? Model => DataContext as AppModel;

    // ── handlers ──────────────────────────────────────────────────────────

    private void OnTileClick(object? sender, RoutedEventArgs e)
    {
        if (Model is null) return;
        // Clicks from buttons whose Tag is missing or not a MainTab are ignored, leaving the
        // current tab as it was.
        if (sender is Button { Tag: MainTab tab })
        {
            Model.Tab = tab;
        }
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (Model is null) return;
        // Lets Settings be opened from its own button, independent of the tile rail.
        Model.Tab = MainTab.Settings;
    }

    private void OnInstallPanel(object? sender, RoutedEventArgs e) => Model?.InstallPanel();
    private void OnRevealPanel(object? sender, RoutedEventArgs e) => Model?.RevealPanel();
    private void OnCopyPluginFiles(object? sender, RoutedEventArgs e) => Model?.PreparePluginFiles();
    /// <summary>
    /// Unlike its neighbours this does not go through the model, so it still works when no AppModel
    /// is attached.
    /// </summary>
    private void OnOpenCommunityListing(object? sender, RoutedEventArgs e) => Shell.Open("https://www.figma.com/community/plugin/1682504900999708738/obrara");
    private void OnRevealPluginFiles(object? sender, RoutedEventArgs e) => Model?.RevealPluginFiles();
    private void OnCopyManifestPath(object? sender, RoutedEventArgs e) => Model?.CopyManifestPath();

    private void OnRevealImport(object? sender, RoutedEventArgs e)
    {
        // The Tag match guards against templates that bind Tag to something other than an
        // ImportRow; such clicks do nothing.
        if (sender is Button { Tag: ImportRow row })
        {
            Model?.RevealImport(row);
        }
    }

    private void OnConnectAI(object? sender, RoutedEventArgs e)
    {
        // The same AIRow Tag pattern feeds two different model calls, so a template is tied to one
        // of these handlers by which click event it wires.
        if (sender is Button { Tag: AIRow row })
        {
            Model?.ConnectAI(row);
        }
    }

    private void OnInstallPremiere(object? sender, RoutedEventArgs e) => Model?.InstallPremiere();
    private void OnSavePremiereKey(object? sender, RoutedEventArgs e) => Model?.SavePremiereKey();
    private void OnRemovePremiereKey(object? sender, RoutedEventArgs e) => Model?.RemovePremiereKey();

    private void OnConnectPremiereAI(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AIRow row })
        {
            Model?.ConnectPremiereAI(row);
        }
    }

    private void OnOpenClaudeInstaller(object? sender, RoutedEventArgs e) => Model?.OpenClaudeInstaller();
    private void OnCheckUpdates(object? sender, RoutedEventArgs e) => Model?.CheckForUpdates();
    private void OnInstallUpdate(object? sender, RoutedEventArgs e) => Model?.InstallUpdateNow();
    private void OnActivateLicense(object? sender, RoutedEventArgs e) => Model?.ActivateLicense();
    private void OnDeactivateLicense(object? sender, RoutedEventArgs e) => Model?.DeactivateLicense();
    private void OnOpenStore(object? sender, RoutedEventArgs e) => Model?.OpenStore();
    private void OnOpenBilling(object? sender, RoutedEventArgs e) => Model?.OpenBilling();
    private void OnShowSetup(object? sender, RoutedEventArgs e) => Model?.ShowSetupChecklists();
    /// <summary>
    /// Every call from here passes the same fixed argument.
    /// </summary>
    private void OnCopySetupPrompt(object? sender, RoutedEventArgs e) => Model?.CopySetupPrompt("settings");
    private void OnWebsite(object? sender, RoutedEventArgs e) => Model?.OpenWebsite();
    private void OnContact(object? sender, RoutedEventArgs e) => Model?.Contact();
    private void OnReport(object? sender, RoutedEventArgs e) => Model?.ReportProblem();

    private void OnQuit(object? sender, RoutedEventArgs e)
    {
        // Only a classic desktop lifetime offers Shutdown; under any other lifetime, or with no
        // current application, the click does nothing.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }
}
