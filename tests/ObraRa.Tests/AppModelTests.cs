/*
 * Drives the real Avalonia app headlessly to check MainWindow and its AppModel together. Open
 * builds a preview model, optionally switched to the fresh-install preview, binds it to a shown
 * window and runs the dispatcher's jobs so layout and bindings settle before any assertion. Tests
 * that click or change state run the jobs again for the same reason. Further tests cover tile
 * values and setup checklists, license refresh against a loopback service, the sign-in checkbox
 * falling back, and copying the setup prompt. BindingLog gathers Avalonia warnings so any tab with
 * a broken binding or missing resource fails the test.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObraRa.App.ViewModels;
using ObraRa.App.Views;
using ObraRa.Core;
using ObraRa.Core.Licensing;

[assembly: AvaloniaTestApplication(typeof(ObraRa.Tests.HeadlessApp))]

namespace ObraRa.Tests;

/// <summary>The app's own App, so the window gets the real theme, brushes and styles.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Named by the assembly attribute above, so every AvaloniaFact runs in this app with no real
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ObraRa.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class AppModelTests
{
    private static (MainWindow Window, AppModel Model) Open(bool fresh = false)
    {
        var model = new AppModel(preview: true);
        if (fresh)
        {
            model.LoadFreshPreview();
        }
        var window = new MainWindow { DataContext = model };
        window.Show();
        // Runs the queued layout work; until then the window's visual tree, and thus the tiles
        // Tile looks for, is not built.
        Dispatcher.UIThread.RunJobs();
        return (window, model);
    }

    /// <summary>
    /// Matches the tile class and a MainTab Tag; Single throws if a tab has no tile or more than
    /// one.
    /// </summary>
    private static Button Tile(MainWindow window, MainTab tab) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("tile") && b.Tag is MainTab t && t == tab);

    [AvaloniaFact]
    public void ClickingATileSwitchesTheTabAndTheSelection()
    {
        var (window, model) = Open();
        // In the default preview the After Effects tile starts selected.
        Assert.Contains("selected", Tile(window, MainTab.AfterEffects).Classes);

        Tile(window, MainTab.Figma).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(MainTab.Figma, model.Tab);
        Assert.True(model.IsFigmaTab);
        // Exactly one tile model is selected after the switch, and it is Figma.
        Assert.Equal([MainTab.Figma], model.Tiles.Where(t => t.Selected).Select(t => t.Tab));
        Assert.Contains("selected", Tile(window, MainTab.Figma).Classes);
        Assert.DoesNotContain("selected", Tile(window, MainTab.AfterEffects).Classes);

        // Settings has no tile, so no tile stays selected.
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Settings")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(model.IsSettingsTab);
        Assert.DoesNotContain(model.Tiles, t => t.Selected);
        window.Close();
    }

    [AvaloniaFact]
    public void EveryTabLoadsWithoutMissingResourcesOrBrokenBindings()
    {
        var problems = new BindingLog();
        // Logger.Sink is global, so it is reset in finally or later tests would keep writing into
        // this log.
        Logger.Sink = problems;
        try
        {
            var (window, model) = Open();
            // Each MainTab value is bound and laid out in turn, which is when Avalonia logs
            // unresolved bindings and resources.
            foreach (var tab in Enum.GetValues<MainTab>())
            {
                model.Tab = tab;
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
            }
            // The loop leaves the last tab showing; the version label must still be visible there.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "v" + ObraRa.Core.Versions.App);
            window.Close();
        }
        finally
        {
            Logger.Sink = null;
        }
        // Asserted after the sink is cleared, so a failure here still leaves the logger reset.
        Assert.Empty(problems.Messages);
    }

    [AvaloniaFact]
    public void PreviewTilesAndChecklistsReadAsTheirRulesSay()
    {
        var model = new AppModel(preview: true);
        // Tiles come in this order, and Settings has none.
        Assert.Equal([MainTab.AfterEffects, MainTab.Figma, MainTab.Premiere, MainTab.AI], model.Tiles.Select(t => t.Tab));
        var tiles = model.Tiles.ToDictionary(t => t.Tab);
        Assert.Equal(("Linked", CheckState.Ok), (tiles[MainTab.AfterEffects].Value, tiles[MainTab.AfterEffects].State));
        Assert.Equal("RALSANIX Projects", tiles[MainTab.Figma].Value);
        Assert.Equal(("Linked", CheckState.Ok), (tiles[MainTab.Premiere].Value, tiles[MainTab.Premiere].State));
        // A request two minutes ago outranks the connection states.
        Assert.Equal(("Claude working", CheckState.Ok), (tiles[MainTab.AI].Value, tiles[MainTab.AI].State));

        // Panel installed, After Effects running and the panel answering: a finished guide hides.
        Assert.True(model.AfterEffectsChecklist.Complete);
        Assert.False(model.ShowAfterEffectsChecklist);
        // Claude connected, but no license in this home: only the license step is open.
        Assert.Equal("2 of 3", model.AIChecklist.Progress);
        // Of the three AI steps, only the license one is current.
        Assert.Equal("ai.license", model.AIChecklist.Steps.Single(s => s.IsCurrent).Key);
        Assert.True(model.ShowAIChecklist);

        // Asked to show the guides again, a finished one comes back and can be put away.
        model.ShowSetupChecklists();
        Assert.True(model.ShowAfterEffectsChecklist);
        Assert.True(model.AfterEffectsChecklist.CanHide);
        // Hide is set whenever CanHide is true; calling it puts the finished guide away again.
        model.AfterEffectsChecklist.Hide!();
        Assert.False(model.ShowAfterEffectsChecklist);
    }

    [AvaloniaFact]
    public void FreshPreviewStartsEveryGuideAtItsFirstOpenStep()
    {
        var model = new AppModel(preview: true);
        model.LoadFreshPreview();
        var tiles = model.Tiles.ToDictionary(t => t.Tab);
        Assert.Equal(("Panel missing", CheckState.Attention), (tiles[MainTab.AfterEffects].Value, tiles[MainTab.AfterEffects].State));
        Assert.Equal(CheckState.Idle, tiles[MainTab.Figma].State);
        Assert.Equal(("Not set up", CheckState.Idle), (tiles[MainTab.AI].Value, tiles[MainTab.AI].State));

        var ae = model.AfterEffectsChecklist;
        Assert.True(model.ShowAfterEffectsChecklist);
        // None of the three After Effects steps is done in the fresh preview.
        Assert.Equal("0 of 3", ae.Progress);
        Assert.Equal(("ae.install", "Install panel"), (ae.Steps[0].Key, ae.Steps[0].ActionTitle));
        Assert.True(ae.Steps[0].IsCurrent && ae.Steps[0].HasAction);

        // Claude at PanelMissing counts as installed; its connect step sends the user to the panel
        // first, and the license step to Settings.
        var ai = model.AIChecklist;
        Assert.Equal("1 of 3", ai.Progress);
        var connect = ai.Steps.Single(s => s.Key == "ai.connect");
        Assert.Equal("Go to After Effects", connect.ActionTitle);
        // Run is set on both steps; each switches the model's tab to where the user must act.
        ai.Steps.Single(s => s.Key == "ai.license").Run!();
        Assert.Equal(MainTab.Settings, model.Tab);
        connect.Run!();
        Assert.Equal(MainTab.AfterEffects, model.Tab);
    }

    [AvaloniaFact]
    public void ActivatingWithoutAKeyAsksForOne()
    {
        // A key of only spaces counts as no key.
        var model = new AppModel(preview: true) { LicenseKeyField = "   " };
        model.ActivateLicense();
        Assert.Equal(new Notice(NoticeKind.Error, "Paste your license key first."), model.SettingsNotice);
        // The missing key is caught before any request, so the busy flag never turns on.
        Assert.False(model.LicenseBusy);
    }

    [AvaloniaFact]
    public void RefreshLicenseAsksTheServerOnlyOnceTheCheckIsDue()
    {
        AppPaths.EnsureSupport();
        // The saved record says inactive and is old enough that RefreshLicense must ask the server
        // on its first call.
        File.WriteAllText(LicenseService.File, """{"key":"KEY-4","status":"inactive","checkedAt":1690000000000}""");
        try
        {
            // Points the service address at a local listener that answers expired to every
            // request.
            using var server = new LoopbackService("""{"status":"expired"}""");
            var model = new AppModel(preview: true);
            Assert.Equal("Not active", model.LicenseStatus);

            model.RefreshLicense();
            // Up to 200 tries 25 ms apart, about five seconds, running dispatcher jobs each time
            // so the model's update can land.
            for (var i = 0; i < 200 && model.LicenseStatus != "Not active (expired)"; i++)
            {
                Thread.Sleep(25);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Equal("Not active (expired)", model.LicenseStatus);
            // The server's verdict is saved to the license file as well as shown.
            Assert.Equal("expired", LicenseService.Load().Status);

            // Checked just now: the next call sends nothing. The loopback service answers on this
            // thread's dispatcher, so the wait runs its jobs or a second request could not be seen.
            model.RefreshLicense();
            // A fixed half-second wait, since success here is that no second request arrives.
            for (var i = 0; i < 20; i++)
            {
                Thread.Sleep(25);
                Dispatcher.UIThread.RunJobs();
            }
            // Got holds only the first validate call.
            Assert.Equal("/license/validate", Assert.Single(server.Got).Path);
        }
        finally
        {
            File.Delete(LicenseService.File);
        }
    }

    [AvaloniaFact]
    public void StartAtSignInBoxFallsBackWhenItCannotBeSet()
    {
        var (window, model) = Open();
        model.Tab = MainTab.Settings;
        Dispatcher.UIThread.RunJobs();
        var box = window.GetVisualDescendants().OfType<CheckBox>().Single(b => b.Content as string == "Start ObraRa when I sign in");
        var raised = 0;
        // Counts notifications for LoginItemEnabled; the model must announce the value again for
        // the checkbox to move back.
        model.PropertyChanged += (_, e) => raised += e.PropertyName == nameof(AppModel.LoginItemEnabled) ? 1 : 0;

        // This system cannot start ObraRa at sign-in, so the click does not stay.
        box.IsChecked = true;
        Dispatcher.UIThread.RunJobs();

        Assert.True(raised > 0);
        Assert.False(model.LoginItemEnabled);
        Assert.False(box.IsChecked);
        // Only the prefix is fixed; the rest of the text depends on the system's error.
        Assert.StartsWith("Startup setting failed: ", model.SettingsNotice?.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CopySetupPromptPutsThePromptOnTheClipboard()
    {
        var (window, model) = Open(fresh: true);
        // The clipboard is the main window's, as the desktop lifetime names it. A headless host has
        // no lifetime and Avalonia refuses to set one after start, hence its field.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            // The "settings" source is why the result lands in SetupSettingsNotice.
            model.CopySetupPrompt("settings");
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(model.SetupPrompt, await window.Clipboard!.TryGetTextAsync());
            // The fresh preview has no panel, so the prompt reports it as not installed.
            Assert.Contains("After Effects panel: not installed", model.SetupPrompt);
            Assert.Equal(NoticeKind.Success, model.SetupSettingsNotice?.Kind);
        }
        finally
        {
            // Set back to null so later headless tests run without a lifetime again.
            lifetime.SetValue(Application.Current, null);
            window.Close();
        }
    }

    /// <summary>Collects what Avalonia reports about bindings and resources that did not resolve.</summary>
    private sealed class BindingLog : ILogSink
    {
        public List<string> Messages { get; } = [];

        /// <summary>
        /// Warnings and errors only; lower levels are turned off at the source.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Messages.Add($"{area}: {messageTemplate} ({source})");

        /// <summary>
        /// The property values are joined in so a failure shows which binding or resource did not
        /// resolve.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Messages.Add($"{area}: {messageTemplate} [{string.Join(", ", propertyValues)}] ({source})");
    }
}
