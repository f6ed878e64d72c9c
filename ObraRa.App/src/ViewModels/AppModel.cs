/*
 * Backs the companion window: it polls the After Effects panel, the Figma bridge, the Premiere
 * plugin, the AI connections, the license and app updates, and turns them into bindable
 * properties, status tiles and three setup checklists. Outside preview, a three-second timer calls
 * Refresh, which runs each check in turn and ends in UpdateTiles, and a two-minute timer drives
 * UpdateTick. Slow work runs in Task.Run and posts its outcome back through
 * Dispatcher.UIThread.Post. The busyAction string is one slot shared by the panel install, the
 * Premiere install and the Premiere key save, so those exclude each other. Preview mode starts no
 * bridge or timer and shows fixed sample data.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.AI;
using ObraRa.Core.Bridge;
using ObraRa.Core.Imports;
using ObraRa.Core.Licensing;
using ObraRa.Core.Premiere;
using ObraRa.App.Platform;

namespace ObraRa.App.ViewModels;

public sealed partial class AppModel : Observable, IDisposable
{
    /// <summary>
    /// Null in preview mode. Every use either checks for null or sits behind the non-preview
    /// branch, so preview code paths never reach the Figma link.
    /// </summary>
    private readonly FigmaBridge? bridge;
    /// <summary>
    /// Drives Refresh every three seconds. The Tick handler is attached in both modes, but Start is
    /// only called outside preview, so a preview model never polls.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Only wakes UpdateTick. The real pacing (a minute after launch, then every six hours from the
    /// last check) is decided inside UpdateTick, so this interval is just how often those
    /// conditions are looked at.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Shared by UpdateTick and CheckForUpdates so that only one CheckAndDownload runs at a time.
    /// Each sets it before its await and clears it after.
    /// </summary>
    private bool updateCheckRunning;
    /// <summary>
    /// Launch time. UpdateTick waits until a minute has passed since this before the first update
    /// check of a run.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.Now;

    /// <summary>
    /// Holds at most six rows, rebuilt from the bridge's import list by ApplyImports. IdleForUpdate
    /// and ReportProblem read it too.
    /// </summary>
    public ObservableCollection<ImportRow> Imports { get; } = [];

    private MainTab tab;
    private AfterEffectsStatus afterEffects = new();
    /// <summary>
    /// Which exclusive job is running: null when idle, otherwise "panel", "premiere" or
    /// "premiere-key". Labels, tiles and the Can… properties compare against these exact strings,
    /// so a new value needs matching checks there.
    /// </summary>
    private string? busyAction;
    private Notice? panelNotice;
    /// <summary>
    /// Set once an automatic panel install has been started, so a failing install is not retried on
    /// every three-second refresh for the rest of the run.
    /// </summary>
    private bool panelUpdateTried;

    /// <summary>
    /// Placeholder with no sessions until the bridge's first update, so the derived properties and
    /// tiles have something to read.
    /// </summary>
    private BridgeSnapshot snapshot = new(false, null, [], null, 0);
    private Notice? figmaNotice;
    public ObservableCollection<string> LinkedFiles { get; } = [];
    /// <summary>
    /// Import options, "flat" or "groups" and "editable" or "simplified", matched as exact strings
    /// by the radio-button properties. Outside preview the constructor overwrites both with the
    /// bridge's saved settings.
    /// </summary>
    private string layers = "flat";
    private string detail = "editable";
    private Notice? aiNotice;
    private bool loginItemEnabled;
    private Notice? settingsNotice;
    private bool healthCheckRunning;
    private bool keepPanelUpdated = true;
    /// <summary>
    /// Engines whose panel rule file has already been written or removed this run. HashSet.Add
    /// returns false for a repeat, which limits that step to once per engine.
    /// </summary>
    private readonly HashSet<AIEngine> rulesWritten = [];
    /// <summary>
    /// MinValue makes the first RefreshAI pass its 15-second throttle straight away.
    /// </summary>
    private DateTimeOffset lastAIRefresh = DateTimeOffset.MinValue;

    /// <summary>
    /// Read from disk at construction. ReloadLicenseFromDisk and SetLicense replace it later.
    /// </summary>
    private LicenseState license = LicenseService.Load();
    private string licenseKeyField = "";
    private bool licenseBusy;
    /// <summary>
    /// Last write time seen on the license file. It starts at DateTime's default, so the first
    /// ReloadLicenseFromDisk reads the file unless its timestamp equals that default.
    /// </summary>
    private DateTime licenseStamp;

    /// <summary>
    /// True while the companion window is on screen. Install-and-restart must never yank a window
    /// out from under someone reading it, so the update installs only while this answers false.
    /// </summary>
    public Func<bool> WindowOpen { get; set; } = () => false;

    /// <summary>Closes the companion properly before the installer runs over the folder.</summary>
    public Action Quit { get; set; } = () => Environment.Exit(0);

    /// <summary>
    /// Whether this is the signed-in desktop's session. While the PC sits at its login screen
    /// nobody needs ObraRa, so the links pause until the session is active again.
    /// </summary>
    private bool sessionActive = true;

    /// <summary>
    /// Premiere's last known state. RefreshPremiere rebuilds it with `with` copies in two stages:
    /// the quick local facts first, then the plugin and panel facts once the background check
    /// returns.
    /// </summary>
    private PremiereStatus premiere = new();
    private string premiereKeyField = "";
    private Notice? premiereNotice;
    private Notice? premiereKeyNotice;
    private Notice? premiereAINotice;
    /// <summary>
    /// Keeps one background plugin check in flight. It is set before Task.Run and cleared in the
    /// posted callback.
    /// </summary>
    private bool premiereCheckRunning;
    /// <summary>
    /// MinValue lets the first RefreshPremiere run its slow check at once instead of waiting 20
    /// seconds.
    /// </summary>
    private DateTimeOffset lastPremiereCheck = DateTimeOffset.MinValue;
    private bool keepPremiereUpdated = true;
    /// <summary>
    /// Allows one automatic repair per run, and premiereUpdateTried one automatic update. Manual
    /// installs ignore both flags.
    /// </summary>
    private bool premiereRepairTried;
    private bool premiereUpdateTried;
    private Notice? premiereUpdateNotice;
    /// <summary>
    /// Kept apart from rulesWritten because Premiere's rules are the AIRules.Premiere set, written
    /// per engine independently of the After Effects ones.
    /// </summary>
    private readonly HashSet<AIEngine> premiereRulesWritten = [];

    /// <summary>
    /// Index 0 is Claude and index 1 is Codex. The preview loader sets them by index.
    /// </summary>
    public ObservableCollection<AIRow> PremiereAIRows { get; } =
        [new(AIEngine.Claude), new(AIEngine.Codex)];

    /// <summary>The setup guide the download page and the support answers link to; the app's own
    /// steps follow it once something goes wrong.</summary>
    public const string SetupGuideUrl = "https://plugin-suite.example/help/setup";
    /// <summary>
    /// Opened by the AI checklist when no assistant app is ready. FigmaDownload is used by the
    /// Figma checklist when the desktop app is missing.
    /// </summary>
    private const string ClaudeDownload = "https://claude.ai/download";
    private const string FigmaDownload = "https://www.figma.com/downloads/";

    /// <summary>
    /// Three independent guides, one per place setup breaks: the panel's own installs, Figma's plugin
    /// and the Claude connection. Each names the exact next step and shows a finished one as done.
    /// </summary>
    private readonly Dictionary<string, Notice> setupNotices = [];
    /// <summary>
    /// True once the panel, or a Figma session, has been seen at least once. These are loaded from
    /// the setup file and set by NoteSetupProgress, and they keep later checklist steps ticked when
    /// the apps are closed.
    /// </summary>
    private bool aeLinkedOnce;
    private bool figmaLinkedOnce;
    /// <summary>
    /// Set by ShowSetupChecklists to bring completed checklists back. Each checklist's dismiss
    /// action clears it.
    /// </summary>
    private bool showSetupAgain;

    /// <summary>
    /// With preview true it builds a model with sample data and no bridge or timers. Otherwise it
    /// wires the Figma bridge, loads saved setup progress, refreshes once and starts both timers.
    /// </summary>
    public AppModel(bool preview = false)
    {
        IsPreview = preview;
        // Tiles must exist before anything calls UpdateTiles. That method looks up the After
        // Effects, Figma and AI tiles with First, which would throw without them. Premiere's tile
        // is optional and is looked up with FirstOrDefault.
        Tiles = [new(MainTab.AfterEffects, "After Effects"), new(MainTab.Figma, "Figma")];
        if (PremiereShipped)
        {
            Tiles.Add(new(MainTab.Premiere, "Premiere"));
        }
        Tiles.Add(new(MainTab.AI, "AI"));
        // Claude at index 0 and Codex at index 1. UpdateTiles and AIChecklist read them by
        // position.
        AIRows = [new(AIEngine.Claude), new(AIEngine.Codex)];
        Updates = new UpdateService();

        timer.Tick += (_, _) => Refresh();

        if (preview)
        {
            // Fills sample values through the property setters, so change notifications and
            // derived labels behave as in a live run.
            LoadPreview();
        }
        else
        {
            bridge = new FigmaBridge();
            // FocusFactory and the AfterEffectsToFront hook are handed platform code from
            // FigmaFocus. ImportService's hook is static, so it is set here once for the process.
            bridge.FocusFactory = () => FigmaFocus.Create();
            ImportService.AfterEffectsToFront = FigmaFocus.AfterEffectsForward;
            // Posting to Dispatcher.UIThread means ApplySnapshot and ApplyImports change the
            // observable collections on the UI thread, whatever thread raised the event.
            bridge.Updated += snapshot => Dispatcher.UIThread.Post(() => ApplySnapshot(snapshot));
            bridge.Imports.Changed += list => Dispatcher.UIThread.Post(() => ApplyImports(list));
            // Assigned to the fields, not the properties, so loading the saved settings does not
            // call ReplaceSettings and write them straight back.
            layers = bridge.Imports.Settings.Layers;
            detail = bridge.Imports.Settings.Detail;
            // Started only after both event handlers are attached.
            bridge.Start();
            loginItemEnabled = LoginItem.IsEnabled;
            // Must come before Refresh. Refresh ends in UpdateTiles, which calls
            // NoteSetupProgress, and that writes the setup file from both flags. Loading first
            // means such a write keeps the other flag's saved value instead of replacing it with
            // false.
            LoadSetupProgress();

            // An immediate first pass, so the window does not wait three seconds for any status.
            Refresh();
            timer.Start();

            updateTimer.Tick += (_, _) => UpdateTick();
            updateTimer.Start();
        }
        // Runs in both modes. In preview it turns the sample data into tile values, since Refresh
        // never runs there.
        UpdateTiles();
    }

    public bool IsPreview { get; }

    public ObservableCollection<LinkTile> Tiles { get; }
    public ObservableCollection<AIRow> AIRows { get; }

    /// <summary>How new versions arrive — see <see cref="UpdateService"/>. A service, not view state,
    /// so it exists in previews too and the "won't update" conditions can be tested.</summary>
    public UpdateService Updates { get; }

    public string AppVersion => "v" + Versions.App;

    public bool IsDevBuild => false;

    /// <summary>
    /// Switching tabs keeps each tile's Selected flag in step and raises every Is…Tab property.
    /// Entering the AI or Premiere tab forces a refresh there, bypassing the 15- and 20-second
    /// throttles, so the page shows current state when opened.
    /// </summary>
    public MainTab Tab
    {
        get => tab;
        set
        {
            // Re-selecting the current tab does nothing, including no forced refresh.
            if (!Set(ref tab, value))
            {
                return;
            }
            foreach (LinkTile tile in Tiles)
            {
                tile.Selected = tile.Tab == value;
            }
            Raise(nameof(IsAfterEffectsTab));
            Raise(nameof(IsFigmaTab));
            Raise(nameof(IsPremiereTab));
            Raise(nameof(IsAITab));
            Raise(nameof(IsSettingsTab));
            if (value == MainTab.AI)
            {
                RefreshAI(force: true);
            }
            if (value == MainTab.Premiere)
            {
                RefreshPremiere(force: true);
            }
        }
    }

    public bool IsAfterEffectsTab => Tab == MainTab.AfterEffects;
    public bool IsFigmaTab => Tab == MainTab.Figma;
    public bool IsPremiereTab => Tab == MainTab.Premiere;
    public bool IsAITab => Tab == MainTab.AI;
    public bool IsSettingsTab => Tab == MainTab.Settings;

    /// <summary>
    /// Every derived panel property must be raised here, or its binding keeps old text.
    /// ClaudeBundle is included because it is computed from this status.
    /// </summary>
    public AfterEffectsStatus AfterEffects
    {
        get => afterEffects;
        private set
        {
            if (!Set(ref afterEffects, value))
            {
                return;
            }
            Raise(nameof(PanelInstalled));
            Raise(nameof(PanelBundled));
            Raise(nameof(PanelLink));
            Raise(nameof(PanelLinkState));
            Raise(nameof(PanelAction));
            Raise(nameof(CanInstallPanel));
            Raise(nameof(IsDeveloperCopy));
            Raise(nameof(CanRevealPanel));
            Raise(nameof(ClaudeBundle));
        }
    }

    public string PanelInstalled => AfterEffects.InstalledVersion ?? "Not installed";
    public string PanelBundled => AfterEffects.BundledVersion ?? "Not included";
    /// <summary>True for the symlink a working copy installs into CEP. Install should not run over it,
    /// because that replaces the symlink with a copy and the app stops showing local edits.</summary>
    public bool IsDeveloperCopy => AfterEffects.IsDeveloperCopy;

    /// <summary>The installed folder, for the rare cases the button cannot reach yet.</summary>
    public bool CanRevealPanel => AfterEffects.InstalledFolder is not null;

    /// <summary>
    /// Three outcomes: the panel answered (showing its version, or "?" when it reported none),
    /// After Effects runs but the panel is silent, or After Effects is closed. PanelLinkState maps
    /// the same cases to Ok, Attention and Idle.
    /// </summary>
    public string PanelLink => AfterEffects.BridgeOnline
        ? $"Active ({AfterEffects.BridgeVersion ?? "?"})"
        : AfterEffects.AppRunning ? "No answer" : "After Effects closed";

    public CheckState PanelLinkState => AfterEffects.BridgeOnline
        ? CheckState.Ok : AfterEffects.AppRunning ? CheckState.Attention : CheckState.Idle;
    /// <summary>
    /// With no installed version the button offers an install. Otherwise it offers an update when
    /// UpdateAvailable is set, else a reinstall.
    /// </summary>
    public string PanelAction => AfterEffects.InstalledVersion is null
        ? "Install panel"
        : AfterEffects.UpdateAvailable
            ? $"Update to {AfterEffects.BundledVersion}"
            : "Reinstall panel";
    /// <summary>
    /// False while any exclusive job runs, over a developer symlink, and when this build carries no
    /// panel to install.
    /// </summary>
    public bool CanInstallPanel => busyAction is null && !AfterEffects.IsDeveloperCopy
        && AfterEffects.BundledVersion is not null;
    /// <summary>
    /// Read by ApplyAutomaticUpdates. Turning it off only stops automatic installs; the manual
    /// button still works.
    /// </summary>
    public bool KeepPanelUpdated
    {
        get => keepPanelUpdated;
        set => Set(ref keepPanelUpdated, value);
    }
    public Notice? PanelNotice
    {
        get => panelNotice;
        private set => Set(ref panelNotice, value);
    }

    public void InstallPanel() => InstallPanel(automatic: false);

    /// <summary>
    /// Manual installs refuse while After Effects runs and say why. Automatic ones come only from
    /// ApplyAutomaticUpdates, which already requires After Effects to be closed. busyAction is
    /// claimed on the UI thread before the work starts, so a second click or the automatic path
    /// returns at the guard.
    /// </summary>
    private void InstallPanel(bool automatic)
    {
        if (busyAction is not null)
        {
            return;
        }
        if (AfterEffects.AppRunning && !automatic)
        {
            PanelNotice = new(NoticeKind.Error, "Quit After Effects first, then install the panel.");
            return;
        }
        busyAction = "panel";
        PanelNotice = null;
        Raise(nameof(CanInstallPanel));
        // Switches the tile to "Installing…" at once instead of at the next tick.
        UpdateTiles();

        _ = Task.Run(() =>
        {
            Notice notice;
            try
            {
                // Runs off the UI thread because it copies files. The listed exception types
                // become an error notice, and the busy slot is still cleared in the post below.
                AfterEffectsService.Install();
                notice = new(NoticeKind.Success, automatic
                    ? "Panel updated to " + AfterEffects.BundledVersion + "."
                    : "Panel " + AfterEffects.BundledVersion + " is installed. Restart After Effects if it is already open.");
            }
            catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException or InvalidOperationException or AfterEffectsException)
            {
                notice = new(NoticeKind.Error, ioEx.Message);
            }
            // Back on the UI thread the slot is freed, Refresh re-reads the installed version so
            // labels and tiles change, and then the notice is shown.
            Dispatcher.UIThread.Post(() =>
            {
                busyAction = null;
                Raise(nameof(CanInstallPanel));
                Refresh();
                PanelNotice = notice;
            });
        });
    }

    /// <summary>
    /// Does nothing when no installed folder is known.
    /// </summary>
    public void RevealPanel()
    {
        if (AfterEffects.InstalledFolder is { } folder)
            Shell.Reveal(folder);
    }

    public BridgeSnapshot Snapshot
    {
        get => snapshot;
        private set => Set(ref snapshot, value);
    }

    public bool HasLinkedFiles => LinkedFiles.Count > 0;
    /// <summary>
    /// Priority order: a blocked port shows the bridge's own error text, then a closed Figma, then
    /// the plain no-file hint. A blocked port with no error text falls through to the Figma checks.
    /// </summary>
    public string FigmaHint => Snapshot.PortBlocked && Snapshot.Error is { } error
        ? error
        : !FigmaPlugin.FigmaRunning
            ? "Figma is closed. Open a file and run a ObraRa plugin from the plugins menu."
            : "No file linked yet. In Figma, run a ObraRa plugin from the plugins menu.";

    /// <summary>True if a running ObraRa Agent protocol is older than the one this app bundles.</summary>
    public bool OutdatedPlugin => FigmaPlugin.BundledVersion is { } bundled
        && Snapshot.LiveSessions.Any(s => s.IsAgent && s.PluginVersion < bundled);

    /// <summary>The protocol number this app carries — a diagnostic, not an action.</summary>
    public string PluginVersionHint => FigmaPlugin.BundledVersion is { } v
        ? $"Current plugin version: {v}. Each plugin shows its own number at the bottom of its window."
        : "";
    /// <summary>
    /// Listening wins. Otherwise it shows the bridge's error, or "Starting" when there is none yet.
    /// </summary>
    public string BridgeState => Snapshot.Listening ? "Listening" : Snapshot.Error ?? "Starting";

    public CheckState BridgeStateDot => Snapshot.Listening ? CheckState.Ok : CheckState.Attention;

    /// <summary>
    /// Falls back to the configured default port in preview, where no bridge exists.
    /// </summary>
    public string BridgeAddress => $"localhost:{bridge?.Port ?? AppPaths.FigmaPort}";

    /// <summary>
    /// A new value raises both radio-button properties and saves the choice through a `with` copy
    /// of the bridge's current settings. Detail works the same way. In preview the save is skipped
    /// because bridge is null.
    /// </summary>
    public string Layers
    {
        get => layers;
        set
        {
            if (!Set(ref layers, value))
            {
                return;
            }
            Raise(nameof(LayersSingle));
            Raise(nameof(LayersGroups));
            bridge?.Imports.ReplaceSettings(bridge.Imports.Settings with { Layers = value });
        }
    }

    /// <summary>
    /// Radio-button adapters: only a true value changes Layers, so the binding unchecking the other
    /// button does not reset it.
    /// </summary>
    public bool LayersSingle { get => Layers == "flat"; set { if (value) Layers = "flat"; } }
    public bool LayersGroups { get => Layers == "groups"; set { if (value) Layers = "groups"; } }

    public string Detail
    {
        get => detail;
        set
        {
            if (!Set(ref detail, value))
            {
                return;
            }
            Raise(nameof(DetailEditable));
            Raise(nameof(DetailSimplified));
            bridge?.Imports.ReplaceSettings(bridge.Imports.Settings with { Detail = value });
        }
    }

    public bool DetailEditable { get => Detail == "editable"; set { if (value) Detail = "editable"; } }
    public bool DetailSimplified { get => Detail == "simplified"; set { if (value) Detail = "simplified"; } }

    public bool HasImports => Imports.Count > 0;

    /// <summary>
    /// Null until FigmaPlugin reports locally copied files. PluginFilesHint falls back to its
    /// install text on null.
    /// </summary>
    public string? PluginFilesVersion => FigmaPlugin.LocalVersion is null ? null
        : "The plugin files are ready on this computer and stay current by themselves.";

    /// <summary>Shown under the status row and relayed to support questions: what one click does here.</summary>
    public string PluginFilesHint => PluginFilesVersion
        ?? "ObraRa Agent works in Figma desktop. ObraRa copies its files to this computer, you point Figma to them once.";

    /// <summary>
    /// Two files, two plugins, two jobs — said once where they share a view (settings and the setup
    /// checklist), so the difference can never drift between the two.
    /// </summary>
    public string PluginKindsHint =>
        "Two plugins. ObraRa is the Figma version: one click from the Community, and it carries "
        + "frames between Figma and After Effects. ObraRa Agent is the local one. Figma does not "
        + "list it, because letting an assistant work inside your file is what their own paid MCP "
        + "is for, while a plugin you install yourself is yours to run. It does everything the "
        + "Figma version does and adds the part that matters: Claude reads and builds directly in "
        + "your file, and the result goes straight on into After Effects. Figma runs one plugin at "
        + "a time, so with Claude the Agent alone is enough. Both need this app running and a license.";
    public bool HasPluginFiles => FigmaPlugin.LocalVersion is not null;
    public string PluginFilesButton => FigmaPlugin.LocalVersion is null ? "Copy plugin files" : "Copy again";

    public Notice? FigmaNotice
    {
        get => figmaNotice;
        private set => Set(ref figmaNotice, value);
    }

    /// <summary>
    /// InstallLocally copies the files and returns the manifest path, which goes straight to the
    /// clipboard. The listed IO failures become an error notice. Either way the file-related labels
    /// are raised, so the button and hint switch.
    /// </summary>
    public void PreparePluginFiles()
    {
        try
        {
            Clipboard.SetText(FigmaPlugin.InstallLocally());
            FigmaNotice = new(NoticeKind.Success, "Files are ready and the manifest path is on your clipboard.");
        }
        catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            FigmaNotice = new(NoticeKind.Error, ioEx.Message);
        }
        RaisePluginFiles();
    }

    public void RevealPluginFiles() => Shell.Reveal(FigmaPlugin.LocalManifest);

    public void CopyManifestPath()
    {
        Clipboard.SetText(FigmaPlugin.LocalManifest);
        FigmaNotice = new(NoticeKind.Info, "The manifest path is on your clipboard.");
    }

    /// <summary>
    /// Does nothing for imports that have no folder.
    /// </summary>
    public void RevealImport(ImportRow row)
    {
        if (row.Summary.Folder is { } folder)
            Shell.Reveal(folder);
    }

    /// <summary>
    /// Also called from every Refresh, since these properties read FigmaPlugin's state directly and
    /// nothing else tells the bindings it changed.
    /// </summary>
    private void RaisePluginFiles()
    {
        Raise(nameof(PluginFilesVersion));
        Raise(nameof(PluginFilesHint));
        Raise(nameof(PluginFilesButton));
        Raise(nameof(HasPluginFiles));
    }

    /// <summary>
    /// Claude counts as active for 30 minutes after its last request through the bridge. For
    /// example, a request 29 minutes ago shows active, and one exactly 30 minutes ago does not. The
    /// value depends on the clock, so it only moves on screen when something raises it, such as
    /// ApplySnapshot.
    /// </summary>
    public bool ClaudeActive => Snapshot.LastClientRequest is { } last
        && DateTimeOffset.Now - last < TimeSpan.FromMinutes(30);

    public string LastRequest => Relative(Snapshot.LastClientRequest);
    public CheckState LastRequestDot => ClaudeActive ? CheckState.Ok : CheckState.Idle;
    public string CommandsRun => Snapshot.JobsRun.ToString();
    public string? ClaudeBundle => AISetup.ClaudeBundle(AfterEffects);
    public Notice? AINotice
    {
        get => aiNotice;
        private set => Set(ref aiNotice, value);
    }

    /// <summary>
    /// Only one connection runs at a time across both rows. The After Effects status is captured
    /// before the task starts, so the background work reads one fixed value. Only
    /// AfterEffectsException becomes a notice. The posted callback clears Busy and forces an AI
    /// refresh so the row shows its new link.
    /// </summary>
    public void ConnectAI(AIRow row)
    {
        if (AIRows.Any(r => r.Busy))
        {
            return;
        }
        row.Busy = true;
        AINotice = null;
        // Shows "Connecting…" on the AI tile at once.
        UpdateTiles();

        var status = AfterEffects;
        _ = Task.Run(async () =>
        {
            Notice notice;
            try
            {
                await AISetup.Connect(row.Engine, status);
                notice = new Notice(NoticeKind.Success, $"{row.Title} can use the ObraRa tools now. Start a new chat there.");
            }
            catch (AfterEffectsException problem)
            {
                notice = new Notice(NoticeKind.Error, problem.Message);
            }
            Dispatcher.UIThread.Post(() =>
            {
                row.Busy = false;
                AINotice = notice;
                RefreshAI(force: true);
            });
        });
    }

    /// <summary>
    /// Does nothing when no bundled installer is found.
    /// </summary>
    public void OpenClaudeInstaller()
    {
        if (ClaudeBundle is { } installer)
        {
            Shell.Open(installer);
        }
    }

    /// <summary>
    /// Recomputes each engine's link, writes or removes the rule file once per engine, publishes
    /// the connection list to the bridge and redraws the tiles. Unforced calls from the
    /// three-second Refresh run at most every 15 seconds. Tab switches and finished connections
    /// force a refresh.
    /// </summary>
    private void RefreshAI(bool force = false)
    {
        // Cheap, but still a folder read six times over; nothing here can change while the tab is not
        // being looked at, so there is no reason to do it on every three second tick.
        if (IsPreview || (!force && DateTimeOffset.Now - lastAIRefresh < TimeSpan.FromSeconds(15)))
        {
            return;
        }
        lastAIRefresh = DateTimeOffset.Now;

        foreach (AIRow row in AIRows)
        {
            row.Link = AISetup.Link(row.Engine, AfterEffects);
            // The panel's awareness rules are written the first time an engine shows up connected.
            // Once is enough; the panel only ever reads the file.
            if (row.Link == AILink.Connected
                && rulesWritten.Add(row.Engine))
            {
                // The license at the first connected sighting decides between writing and removing
                // the rules. A later license change does not revisit an engine already in
                // rulesWritten during this run.
                if (IsLicensed)
                {
                    AISetup.WriteRules(row.Engine);
                }
                else
                {
                    AISetup.RemoveRules(row.Engine);
                }
            }
        }

        // What a Claude answer may truthfully say. This decides whether Claude still reaches for the
        // pro tools, so it tracks the app's own tabs and has to be right on the first send — waiting
        // for the next three second poll let Claude answer before the status had arrived.
        var status = AIRows.Select(r => (r.Title, connected: r.Link == AILink.Connected)).ToList();
        // Replaces the bridge's static callback with a closure over a fresh list each time. The
        // bridge then reads the result of the last refresh without touching the AI rows itself.
        FigmaBridge.ConnectedAI = () => status;

        UpdateTiles();
    }

    public bool LoginItemEnabled
    {
        get => loginItemEnabled;
        set
        {
            // Returns early for the value already held, so a binding re-sending the same state
            // never touches the system setting.
            if (loginItemEnabled == value)
            {
                return;
            }
            try
            {
                LoginItem.Set(value);
                // A success clears any earlier failure text. A failure keeps its reason in
                // SettingsNotice, and the posted read-back below shows the state the system
                // actually has.
                SettingsNotice = null;
            }
            catch (Exception loginEx) when (loginEx is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
            {
                SettingsNotice = new(NoticeKind.Error, "Startup setting failed: " + loginEx.Message);
            }
            // Show the real state rather than what was clicked. The box's binding keeps the last
            // value it was told, so it is told the click first and the real state once the click
            // is through; a state it already holds would change nothing on screen.
            Set(ref loginItemEnabled, value);
            Dispatcher.UIThread.Post(() => Set(ref loginItemEnabled, LoginItem.IsEnabled));
        }
    }

    public Notice? SettingsNotice
    {
        get => settingsNotice;
        private set => Set(ref settingsNotice, value);
    }

    // ---- Licensing -----------------------------------------------------------------------------

    private static LicenseState LicenseState_Load() => LicenseService.Load();

    public string LicenseStatus => license.Label;
    public bool IsLicensed => license.IsActive;
    /// <summary>The inverse, shaped for a bool binding — `IsActive` reads the wrong way round next
    /// to the nag bars, and a converter dialect for it would be its own bug surface.</summary>
    public bool NeedsLicense => !license.IsActive;
    public string LicenseAccount => license.Email;
    /// <summary>
    /// Shows an account only when the license is active and carries an e-mail.
    /// </summary>
    public bool HasLicenseAccount => license.IsActive && !string.IsNullOrEmpty(license.Email);

    /// <summary>
    /// Whether ObraRa sends anonymous usage data.
    /// </summary>
    public bool TelemetryEnabled
    {
        // Reads straight from Telemetry, with no backing field here, so the setter raises the
        // change by hand.
        get => Telemetry.Enabled;
        set
        {
            Telemetry.Enabled = value;
            Raise(nameof(TelemetryEnabled));
            SettingsNotice = new(NoticeKind.Info,
                value ? "Anonymous usage data is on." : "Anonymous usage data is off.");
        }
    }

    /// <summary>
    /// Picks up a key activated from the companion window. The two apps share one file and neither
    /// has a push between them, so this looks at the timestamp and only reads when it has moved.
    /// </summary>
    public void ReloadLicenseFromDisk()
    {
        DateTime stamp;
        // An unreadable timestamp leaves the current license in place. Refresh calls this again
        // three seconds later.
        try { stamp = File.GetLastWriteTimeUtc(LicenseService.File); }
        catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException) { return; }
        // Refresh calls this every three seconds, so an unchanged timestamp skips the file read.
        if (stamp == licenseStamp)
        {
            return;
        }
        // Stored before loading, so a file that loads the same is not read again until it is
        // written again.
        licenseStamp = stamp;
        var fresh = LicenseService.Load();
        // A rewritten file with the same key and status changes nothing on screen. Only a
        // different key or status replaces the license and fills the key field with the new key.
        if (fresh.Key == license.Key && fresh.Status == license.Status)
        {
            return;
        }
        LicenseKeyField = fresh.Key;
        SetLicense(fresh);
    }

    public string LicenseKeyField
    {
        get => licenseKeyField;
        set => Set(ref licenseKeyField, value);
    }

    public bool LicenseBusy
    {
        get => licenseBusy;
        private set => Set(ref licenseBusy, value);
    }

    /// <summary>
    /// Validates the stored key against the server in the background. Nothing happens without a key
    /// or while another license call runs. CheckedAt is taken as milliseconds since the Unix epoch;
    /// unless forced, a state checked less than LicenseService.CheckEvery ago is kept.
    /// </summary>
    public void RefreshLicense(bool force = false)
    {
        if (string.IsNullOrEmpty(license.Key) || licenseBusy)
        {
            return;
        }
        // At most once per check interval; an offline machine keeps whatever it last knew until then.
        var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds((long)license.CheckedAt);
        if (!force && age < LicenseService.CheckEvery)
        {
            return;
        }
        // Captured so the task validates the state as it was at the call, even if license is
        // replaced meanwhile.
        var current = license;
        _ = Task.Run(async () =>
        {
            try
            {
                var next = await LicenseService.Validate(current);
                // The result is applied on the UI thread through SetLicense, which also raises the
                // checklists.
                Dispatcher.UIThread.Post(() => SetLicense(next));
            }
            catch (LicenseException)
            {
                // A dead store or a slow road is not a verdict — the cached state keeps.
            }
        });
    }

    /// <summary>
    /// Trims the pasted key, refuses an empty one with a notice, and ignores clicks while another
    /// license call runs. An inactive result still replaces the current state. A LicenseException
    /// shows its message and leaves the license as it was. The finally's post is queued after the
    /// result's post, so the busy state clears last.
    /// </summary>
    public void ActivateLicense()
    {
        // The ?? turns a null from the binding into an empty key, which then gets the "paste
        // first" notice.
        var key = (LicenseKeyField ?? "").Trim();
        if (key.Length == 0)
        {
            SettingsNotice = new(NoticeKind.Error, "Paste your license key first.");
            return;
        }
        if (licenseBusy)
        {
            return;
        }
        LicenseBusy = true;
        SettingsNotice = new(NoticeKind.Info, "Checking the key…");
        _ = Task.Run(async () =>
        {
            try
            {
                var next = await LicenseService.Activate(key);
                if (next.IsActive)
                {
                    // Sent from the background thread, only for an active key, with the plan as
                    // its one field.
                    Telemetry.Send("license_activated", new JsonObject { ["plan"] = next.Plan });
                }
                Dispatcher.UIThread.Post(() =>
                {
                    SetLicense(next);
                    SettingsNotice = next.IsActive
                        ? new(NoticeKind.Success, "ObraRa Pro is unlocked on this computer.")
                        : new(NoticeKind.Error, "The key is not active. Check your plan on plugin-suite.example.");
                });
            }
            catch (LicenseException problem)
            {
                Dispatcher.UIThread.Post(() =>
                    SettingsNotice = new(NoticeKind.Error, problem.Message));
            }
            finally
            {
                Dispatcher.UIThread.Post(() => LicenseBusy = false);
            }
        });
    }

    /// <summary>
    /// Signs this computer out, clears the key field and announces it. The state is captured before
    /// the task, so a reload meanwhile does not change what is deactivated.
    /// </summary>
    public void DeactivateLicense()
    {
        if (licenseBusy)
        {
            return;
        }
        LicenseBusy = true;
        var current = license;
        _ = Task.Run(async () =>
        {
            // No catch needed: Deactivate never throws (it signs this computer out even when the
            // server cannot be reached), so LicenseBusy always clears below.
            var next = await LicenseService.Deactivate(current);
            Dispatcher.UIThread.Post(() =>
            {
                SetLicense(next);
                LicenseKeyField = "";
                SettingsNotice = new(NoticeKind.Info, "This computer is signed out. The key is free for another one.");
                LicenseBusy = false;
            });
        });
    }

    public void OpenStore() => Shell.Open("https://plugin-suite.example/pro");
    public void OpenBilling() => Shell.Open("https://store.example/billing");

    /// <summary>
    /// The one path through which license changes reach the screen. It raises every license-derived
    /// property and the checklists, since the AI checklist's license step reads IsLicensed.
    /// </summary>
    private void SetLicense(LicenseState next)
    {
        license = next;
        Raise(nameof(LicenseStatus));
        Raise(nameof(IsLicensed));
        Raise(nameof(NeedsLicense));
        Raise(nameof(LicenseAccount));
        Raise(nameof(HasLicenseAccount));
        RaiseSetup();
    }

    // ---- Updates -------------------------------------------------------------------------------

    /// <summary>
    /// Nothing is anywhere near finished: no workflow in flight, no panel or Claude configuration
    /// happening, no recent request from Claude and no import still assembling. Installing over the
    /// folder while a plugin is working is how an update costs someone a build, so this says no the
    /// moment in doubt — and a busy machine simply waits for the next quiet moment.
    /// </summary>
    public bool IdleForUpdate
    {
        // Any exclusive job, a connecting AI row or a license call in progress blocks at once.
        get
        {
            if (busyAction is not null || AIRows.Any(r => r.Busy) || licenseBusy)
            {
                return false;
            }
            // A Claude request within the last 10 minutes blocks an install. That is a shorter
            // window than the 30 minutes ClaudeActive uses.
            if (Snapshot.LastClientRequest is { } last && DateTimeOffset.Now - last < TimeSpan.FromMinutes(10))
            {
                return false;
            }
            // Only imports created in the last 30 minutes and neither Done nor Failed block. An
            // import still Building 40 seconds old blocks; one stuck for an hour no longer does,
            // so a stalled import cannot hold updates back indefinitely.
            var recent = DateTimeOffset.Now.AddMinutes(-30);
            if (Imports.Any(r => r.Summary.Created > recent
                && r.Summary.State is not (ImportState.Done or ImportState.Failed)))
            {
                return false;
            }
            // Checked last. WindowOpen defaults to false, so a host that never sets it lets
            // updates install whenever the other checks pass.
            return !WindowOpen();
        }
    }

    public string LastUpdateCheck => Relative(Updates.LastCheck);
    public string? ReadyUpdate => Updates.PendingVersion is { } v ? "v" + v : null;
    public bool HasReadyUpdate => Updates.PendingVersion is not null;

    private void RaiseUpdates()
    {
        Raise(nameof(LastUpdateCheck));
        Raise(nameof(ReadyUpdate));
        Raise(nameof(HasReadyUpdate));
    }

    /// <summary>
    /// Runs every two minutes. Builds that cannot self-update stop here. A downloaded version
    /// installs and relaunches as soon as IdleForUpdate allows, and no new check runs while one is
    /// pending.
    /// </summary>
    private async void UpdateTick()
    {
        if (!Updates.CanUpdate)
        {
            return;
        }
        // A fetched update installs the moment it is safe — checking on another six hour timer
        // would only delay something that is already here.
        if (Updates.PendingVersion is not null)
        {
            if (IdleForUpdate)
            {
                Updates.InstallNow(relaunch: true, Quit);
            }
            return;
        }
        // With no check yet, the first waits until the app has run a minute. After that, checks
        // come six hours after the last. Example: 30 seconds after launch it returns, and at the
        // next two-minute tick it checks. With the last check 5 hours ago it returns; from 6 hours
        // on it checks.
        if (Updates.LastCheck is not { } last
            ? DateTimeOffset.Now - started < TimeSpan.FromMinutes(1)
            : DateTimeOffset.Now - last < TimeSpan.FromHours(6))
        {
            return;
        }
        if (updateCheckRunning)
        {
            return;
        }
        // Set around the await, so a CheckForUpdates started meanwhile waits for this download
        // instead of starting a second one.
        updateCheckRunning = true;
        await Updates.CheckAndDownload();
        updateCheckRunning = false;
        RaiseUpdates();
    }

    /// <summary>
    /// The manual check behind the settings button. In order it reports a build that cannot update,
    /// an update already downloaded, and then the outcome of a check: a new version, the service's
    /// LastError, or that this version is current.
    /// </summary>
    public async void CheckForUpdates()
    {
        if (!Updates.CanUpdate)
        {
            SettingsNotice = new(NoticeKind.Info, "Updates arrive through the installed app.");
            return;
        }
        if (Updates.PendingVersion is { } ready)
        {
            SettingsNotice = new(NoticeKind.Success, $"ObraRa {ready} is ready. It installs by itself once the window is closed, or right now with Install and restart.");
            return;
        }
        SettingsNotice = new(NoticeKind.Info, "Looking for a newer version…");
        bool found;
        if (updateCheckRunning)
        {
            // The timer's download is still running: its outcome is waited for and reported, as a
            // second download beside it would write the same file.
            while (updateCheckRunning)
            {
                // Polls every 250 ms until the timer's check finishes. Its result is read from
                // PendingVersion, since there is no return value to take.
                await Task.Delay(250);
            }
            found = Updates.PendingVersion is not null;
        }
        else
        {
            updateCheckRunning = true;
            found = await Updates.CheckAndDownload();
            updateCheckRunning = false;
        }
        RaiseUpdates();
        // Both found and PendingVersion must hold for the ready message. When nothing was found, a
        // LastError outranks the "latest version" text.
        if (found && Updates.PendingVersion is { } version)
        {
            SettingsNotice = new(NoticeKind.Success, $"ObraRa {version} is ready. It installs by itself once the window is closed, or right now with Install and restart.");
        }
        else if (Updates.LastError is { } error)
        {
            SettingsNotice = new(NoticeKind.Error, "The update check failed: " + error);
        }
        else
        {
            SettingsNotice = new(NoticeKind.Success, "ObraRa " + Versions.App + " is the latest version.");
        }
    }

    /// <summary>
    /// Installs without relaunching, unlike the automatic path in UpdateTick, which relaunches.
    /// </summary>
    public void InstallUpdateNow() => Updates.InstallNow(relaunch: false, Quit);

    /// <summary>
    /// For the situation where the app is what is not working. The facts go into a file and a
    /// prepared mail, where someone asking for help can read every one before anything is sent.
    /// </summary>
    public void ReportProblem()
    {
        // Collects the facts the tabs show. The license e-mail is added only for an active
        // license. The AI list holds connected engines only. The last import is the first row in
        // Imports. Info notices are left out, so only success and error texts go in.
        var facts = new ProblemReport.Facts
        {
            PanelInstalled = AfterEffects.InstalledVersion,
            PanelBundled = AfterEffects.BundledVersion,
            PanelLinked = PanelLink,
            FigmaFiles = Snapshot.LiveSessions.Select(s => s.FileName).ToList(),
            FigmaPlugin = FigmaPlugin.LocalVersion,
            Bridge = Snapshot.Listening ? $"listening on {BridgeAddress}" : Snapshot.Error ?? "starting",
            License = license.IsActive ? $"{license.Label}, {license.Email}" : license.Label,
            Ai = AIRows.Where(r => r.Link == AILink.Connected).Select(r => r.Title).ToList(),
            LastImport = Imports.FirstOrDefault() is { Summary: var lastImport }
                ? $"{lastImport.FileName} | {lastImport.Origin} | {lastImport.State}" : null,
            Notices = new[] { PanelNotice, FigmaNotice, SettingsNotice, AINotice }
                .Where(n => n is { Kind: not NoticeKind.Info })
                .Select(n => n!.Text)
                .ToList()
        };
        var text = ProblemReport.Text(facts);

        // When Save returns no path only the mail opens, and the notice leaves out the hint about
        // attaching the folder.
        string? saved = ProblemReport.Save(text);
        if (saved is not null)
        {
            Shell.Open(saved);
        }
        Shell.Open(ProblemReport.MailUrl(text));
        SettingsNotice = new(NoticeKind.Success, saved is null
            ? "The mail is open. Add a screenshot of the problem before sending."
            : "The mail is open and the folder with the details is in Explorer. Attach it, plus a screenshot of the problem.");
    }

    public void OpenWebsite() => Shell.Open("https://plugin-suite.example");
    public void Contact() => Shell.Open("mailto:info@studio.example");

    /// <summary>
    /// Acts only on a change of session state, so Pause and Resume are not called on every tick.
    /// Going inactive pauses the Figma bridge and stops the Premiere hub. Becoming active only
    /// resumes the bridge; RefreshPremiere starts the hub again through EnsureHub once
    /// sessionActive is true.
    /// </summary>
    private void CheckSession()
    {
        if (bridge is null)
        {
            return;
        }
        bool active = UserSession.IsActive;
        if (active == sessionActive)
        {
            return;
        }
        sessionActive = active;
        if (active)
        {
            bridge.Resume();
        }
        else
        {
            bridge.Pause();
            // Figma and Premiere both stop while the session is not the active one.
            PremiereService.StopHub();
        }
    }

    /// <summary>
    /// The three-second pass, in order: session state, license file, telemetry heartbeat, After
    /// Effects' local state, Figma plugin files, automatic updates, a panel health probe, AI and
    /// Premiere refreshes, then tiles. ApplyAutomaticUpdates comes after the fresh status is stored
    /// because it decides from AfterEffects.
    /// </summary>
    public void Refresh()
    {
        if (IsPreview)
        {
            return;
        }
        CheckSession();
        ReloadLicenseFromDisk();
        Telemetry.Heartbeat();
        // Keep the panel's self-reported link for the few seconds after an on-demand check so the
        // status does not snap to "No answer" right after it answered.
        var fresh = AfterEffectsService.LocalStatus();
        // LocalStatus does not carry the panel link, so the previous BridgeOnline and
        // BridgeVersion are carried over. BridgeOnline drops at once when After Effects is no
        // longer running. CheckPanel then replaces both with the probe's answer.
        AfterEffects = fresh with
        {
            BridgeOnline = AfterEffects.BridgeOnline && fresh.AppRunning,
            BridgeVersion = AfterEffects.BridgeVersion
        };

        RaisePluginFiles();
        Raise(nameof(FigmaHint));
        ApplyAutomaticUpdates();
        CheckPanel();
        RefreshAI();
        RefreshPremiere();
        UpdateTiles();
    }

    /// <summary>
    /// One health probe at a time: while one is slow, later ticks skip instead of stacking
    /// requests. Its answer overwrites both link fields, so the link state follows the most recent
    /// probe.
    /// </summary>
    private void CheckPanel()
    {
        if (healthCheckRunning)
        {
            return;
        }
        healthCheckRunning = true;
        _ = Task.Run(async () =>
        {
            var health = await new AfterEffectsLink().Health();
            Dispatcher.UIThread.Post(() =>
            {
                healthCheckRunning = false;
                AfterEffects = AfterEffects with { BridgeOnline = health.Online, BridgeVersion = health.Version };
                UpdateTiles();
            });
        });
    }

    private void ApplyAutomaticUpdates()
    {
        // The plugin files ObraRa copied are replaced when a newer version ships with the app.
        if (FigmaPlugin.LocalUpdateAvailable)
        {
            // There is no tried-once flag here, so while LocalUpdateAvailable stays true the copy
            // is attempted on every Refresh, and its failures are ignored.
            try { FigmaPlugin.InstallLocally(); }
            catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        var status = AfterEffects;
        // An automatic update only happens over the copy in the user folder, when the panel is not
        // busy and After Effects is closed. A developer symlink or a copy somewhere else is never
        // replaced without a click. It is tried once per run of the app, as for Premiere, so a
        // failing install does not repeat on every refresh.
        if (KeepPanelUpdated && status.UpdateAvailable && status.InstalledVersion is not null
            && string.Equals(status.InstalledFolder, AfterEffectsService.UserFolder, StringComparison.OrdinalIgnoreCase)
            && busyAction is null && !status.AppRunning && !panelUpdateTried)
        {
            // Marked before the install starts, so the once-per-run limit holds even if the
            // install fails.
            panelUpdateTried = true;
            InstallPanel(automatic: true);
        }
    }

    /// <summary>
    /// Rebuilds LinkedFiles as "file | page | plugin version" lines from the live sessions and
    /// raises everything derived from the snapshot. It then calls UpdateTiles, which may record the
    /// first Figma link.
    /// </summary>
    private void ApplySnapshot(BridgeSnapshot value)
    {
        Snapshot = value;
        LinkedFiles.Clear();
        foreach (var session in value.LiveSessions)
        {
            LinkedFiles.Add($"{session.FileName} | {session.Page} | {session.PluginName} {session.PluginVersion}");
        }
        Raise(nameof(HasLinkedFiles));
        Raise(nameof(FigmaHint));
        Raise(nameof(OutdatedPlugin));
        Raise(nameof(BridgeState));
        Raise(nameof(BridgeStateDot));
        Raise(nameof(ClaudeActive));
        Raise(nameof(LastRequest));
        Raise(nameof(LastRequestDot));
        Raise(nameof(CommandsRun));
        RaiseSetup();
        UpdateTiles();
    }

    /// <summary>
    /// Keeps only the first six summaries, in the order the list gives them.
    /// </summary>
    private void ApplyImports(IReadOnlyList<ImportSummary> list)
    {
        Imports.Clear();
        foreach (ImportSummary summary in list.Take(6))
        {
            Imports.Add(new(summary));
        }
        Raise(nameof(HasImports));
    }

    /// <summary>
    /// Derives each tile's text and colour state from current fields. Cases are tested in priority
    /// order and the first match wins; for After Effects, an install in progress beats a missing
    /// panel, which beats a live link. It also records setup progress and tells the window to
    /// redraw, and most state changes end here.
    /// </summary>
    private void UpdateTiles()
    {
        var afterEffects = Tiles.First(t => t.Tab == MainTab.AfterEffects);
        var figma = Tiles.First(t => t.Tab == MainTab.Figma);
        var ai = Tiles.First(t => t.Tab == MainTab.AI);
        var premiere = Tiles.FirstOrDefault(t => t.Tab == MainTab.Premiere);
        if (premiere is not null)
        {
            UpdatePremiereTile(premiere);
        }

        if (busyAction == "panel")
        {
            afterEffects.Value = "Installing…";
            afterEffects.State = CheckState.Working;
        }
        else if (AfterEffects.InstalledVersion is null)
        {
            afterEffects.Value = "Panel missing";
            afterEffects.State = CheckState.Attention;
        }
        else if (AfterEffects.BridgeOnline)
        {
            afterEffects.Value = "Linked";
            afterEffects.State = CheckState.Ok;
        }
        else if (AfterEffects.AppRunning)
        {
            afterEffects.Value = "No answer";
            afterEffects.State = CheckState.Attention;
        }
        else
        {
            afterEffects.Value = "Closed";
            afterEffects.State = CheckState.Idle;
        }

        // Live sessions win over every bridge state. Example: three sessions show the first file
        // name plus " +2", and the tile turns to Attention if any agent session runs an older
        // plugin.
        var running = Snapshot.LiveSessions.ToList();
        if (running.Count > 0)
        {
            figma.Value = running[0].FileName + (running.Count > 1 ? $" +{running.Count - 1}" : "");
            figma.State = OutdatedPlugin ? CheckState.Attention : CheckState.Ok;
        }
        else if (Snapshot.Paused)
        {
            figma.Value = "Paused";
            figma.State = CheckState.Idle;
        }
        else if (Snapshot.PortBlocked)
        {
            figma.Value = "Port in use";
            figma.State = CheckState.Attention;
        }
        else if (!Snapshot.Listening)
        {
            figma.Value = "Link starting";
            figma.State = CheckState.Working;
        }
        else
        {
            figma.Value = FigmaPlugin.FigmaRunning ? "No file linked" : "Closed";
            figma.State = CheckState.Idle;
        }

        // Order: a connection in progress, then Claude's recent activity, then connected engines,
        // then the worst remaining link state. Example: Claude Outdated and Codex Disconnected
        // shows "Update needed", because Outdated is tested first.
        var claude = AIRows[0].Link;
        var codex = AIRows[1].Link;
        if (AIRows.Any(r => r.Busy))
        {
            ai.Value = "Connecting…";
            ai.State = CheckState.Working;
        }
        else if (ClaudeActive)
        {
            ai.Value = "Claude working";
            ai.State = CheckState.Ok;
        }
        else if (claude == AILink.Connected && codex == AILink.Connected)
        {
            ai.Value = "Claude and Codex";
            ai.State = CheckState.Ok;
        }
        else if (claude == AILink.Connected)
        {
            ai.Value = "Claude connected";
            ai.State = CheckState.Ok;
        }
        else if (codex == AILink.Connected)
        {
            ai.Value = "Codex connected";
            ai.State = CheckState.Ok;
        }
        else if (claude == AILink.Outdated || codex == AILink.Outdated)
        {
            ai.Value = "Update needed";
            ai.State = CheckState.Attention;
        }
        else if (claude == AILink.Disconnected || codex == AILink.Disconnected)
        {
            ai.Value = "Not connected";
            ai.State = CheckState.Attention;
        }
        else
        {
            ai.Value = "Not set up";
            ai.State = CheckState.Idle;
        }

        // Selection is reapplied here as well as in the Tab setter, so a freshly built tile set
        // also reflects the current tab.
        foreach (LinkTile tile in Tiles)
        {
            tile.Selected = tile.Tab == Tab;
        }

        // NoteSetupProgress may record a first link, and RaiseSetup then makes the checklists read
        // the new flags.
        NoteSetupProgress();
        RaiseSetup();
        TilesChanged?.Invoke();
    }

    /// <summary>Tells the window to redraw the dots in the nav rail. The image next to each one is
    /// cached, so changing the coloured key alone would leave every dot exactly as it was.</summary>
    public event Action? TilesChanged;

    /// <summary>
    /// Turns a time into short text by whole seconds elapsed. Under 60 gives "just now"; under an
    /// hour gives whole minutes (150 s gives "2 min ago"); under a day gives whole hours (7,300 s
    /// gives "2 h ago"); otherwise the local short date. Null gives "never", and a future time
    /// counts as negative and reads "just now".
    /// </summary>
    public static string Relative(DateTimeOffset? date)
    {
        if (date is not { } value)
        {
            return "never";
        }
        int seconds = (int)(DateTimeOffset.Now - value).TotalSeconds;
        if (seconds < 60)
        {
            return "just now";
        }
        if (seconds < 3600)
        {
            return $"{seconds / 60} min ago";
        }
        if (seconds < 86400)
        {
            return $"{seconds / 3600} h ago";
        }
        return value.LocalDateTime.ToString("d");
    }

    /// <summary>
    /// Sample state with everything linked: a running After Effects with an answering panel, one
    /// live Figma session, Claude connected and Codex not, Premiere filled in, and two imports, one
    /// still building and one done.
    /// </summary>
    private void LoadPreview()
    {
        AfterEffects = new()
        {
            AppInstalled = true, AppRunning = true,
            InstalledVersion = "1.4.0", InstalledFolder = @"C:\Users\you\AppData\Roaming\Adobe\CEP\extensions\com.aw.ObraRa.panel",
            BundledVersion = "1.4.0", BridgeOnline = true, BridgeVersion = "1.4.0"
        };
        Snapshot = new(true, null,
            [new("a", SessionState.Live, "RALSANIX Projects", "BraroTia", 1, 6, "agent", DateTimeOffset.Now)],
            DateTimeOffset.Now.AddMinutes(-2), 14);
        // Added by hand because ApplySnapshot, which normally builds these lines, is not called in
        // preview.
        LinkedFiles.Add("RALSANIX Projects | BraroTia");
        AIRows[0].Link = AILink.Connected;
        AIRows[1].Link = AILink.Disconnected;
        LoadPremierePreview();
        Imports.Add(new(new("a", DateTimeOffset.Now.AddSeconds(-40), "Figma", "RALSANIX Projects",
            ["Screen 8.2", "Screen 8.3"], "new", ImportState.Building)));
        Imports.Add(new(new("b", DateTimeOffset.Now.AddHours(-1), "After Effects", "RALSANIX Projects",
            ["ObraRa 8.2"], "send", ImportState.Done, "Added 42 layers to “ObraRa 8.2”.",
            @"C:\Projects\ObraRa Assets\RALSANIX Projects\ObraRa 8.2")));
    }

    /// <summary>
    /// What the app shows on a computer that has never been configured — no link, nothing prepared,
    /// not on any list. Every row starts where it would for someone who has just opened the panel
    /// for the first time; the bundled version is the one exception, because the file is shipped.
    /// </summary>
    public void LoadFreshPreview()
    {
        AfterEffects = new()
        {
            AppInstalled = true, BundledVersion = "1.6.11"
        };
        Snapshot = new(true, null, [], null, 0);
        LinkedFiles.Clear();
        Imports.Clear();
        // Claude's PanelMissing counts as an installed app in AIChecklist, so its first step shows
        // done. With no installed panel, the connect step points to the After Effects tab.
        AIRows[0].Link = AILink.PanelMissing;
        AIRows[1].Link = AILink.NotInstalled;
        RaisePluginFiles();
        UpdateTiles();
    }

    /// <summary>
    /// Stops both timers first, so no tick runs after the bridge is disposed. The bridge is null in
    /// preview.
    /// </summary>
    public void Dispose()
    {
        timer.Stop();
        updateTimer.Stop();
        bridge?.Dispose();
    }
    // ---- Premiere ------------------------------------------------------------------------------
    // A preview always shows Premiere; otherwise it depends on whether Premiere support ships.
    public bool PremiereShipped => IsPreview || PremiereService.Shipped;
    /// <summary>
    /// Raises every Premiere label and dot on any change. SavePremiereKeyLabel and
    /// CanSavePremiereKey depend on busyAction instead and are raised by RaisePremiereBusy.
    /// </summary>
    public PremiereStatus Premiere
    {
        get => premiere;
        private set
        {
            if (!Set(ref premiere, value))
            {
                return;
            }
            Raise(nameof(PremiereAppLabel));
            Raise(nameof(PremiereAppDot));
            Raise(nameof(PremierePluginLabel));
            Raise(nameof(PremierePluginDot));
            Raise(nameof(PremiereQeLabel));
            Raise(nameof(PremiereQeDot));
            Raise(nameof(PremierePanelLabel));
            Raise(nameof(PremierePanelDot));
            Raise(nameof(ShowPremiereInstall));
            Raise(nameof(PremiereInstallLabel));
            Raise(nameof(CanInstallPremiere));
            Raise(nameof(PremiereKeySaved));
            Raise(nameof(PremiereKeyLabel));
            Raise(nameof(PremiereKeyDot));
        }
    }

    /// <summary>
    /// Three states from two flags: not found, installed but closed, and open. The dot only tells
    /// whether Premiere is installed.
    /// </summary>
    public string PremiereAppLabel => !Premiere.AppInstalled ? "Not found" : !Premiere.AppRunning ? "Installed" : "Open";
    public CheckState PremiereAppDot => Premiere.AppInstalled ? CheckState.Ok : CheckState.Attention;
    /// <summary>
    /// Reads "Checking…" until the first background check finishes. The ready-version suffix
    /// appears only when an update is flagged and the bundled version is really newer. Otherwise
    /// only the installed version shows, though the dot still turns to Attention on
    /// UpdateAvailable.
    /// </summary>
    public string PremierePluginLabel => !Premiere.PluginChecked ? "Checking…"
        : Premiere.PluginVersion is null ? "Not installed"
        : Premiere.UpdateAvailable && Versions.IsNewer(Premiere.BundledVersion, Premiere.PluginVersion)
            ? Premiere.PluginVersion + ", " + Premiere.BundledVersion + " ready"
            : Premiere.PluginVersion;
    public CheckState PremierePluginDot => Premiere.PluginVersion is null || Premiere.UpdateAvailable ? CheckState.Attention : CheckState.Ok;
    public string PremiereQeLabel => Premiere.QeVersion ?? "Not installed";
    public CheckState PremiereQeDot => Premiere.QeVersion is null ? CheckState.Attention : CheckState.Ok;
    /// <summary>
    /// A panel counts as linked if it was seen less than 60 seconds ago. 60 exactly already counts
    /// as not linked.
    /// </summary>
    private bool PanelLinked => Premiere.PanelSeen is { } seen && seen < 60;
    /// <summary>What to do when the panel is not talking. Premiere's button lives under its own name.</summary>
    public string PremierePanelLabel => PanelLinked ? "Linked" : !Premiere.AppRunning ? "Premiere is closed" : "Open Window → UXP Plugins → ObraRa";
    public CheckState PremierePanelDot => PanelLinked ? CheckState.Ok : CheckState.Idle;
    /// <summary>
    /// Hidden until the first plugin check has returned. After that it shows for a missing plugin
    /// or a pending update.
    /// </summary>
    public bool ShowPremiereInstall => Premiere.PluginChecked && (Premiere.PluginVersion is null || Premiere.UpdateAvailable);
    public string PremiereInstallLabel => busyAction == "premiere" ? "Installing…" : Premiere.UpdateAvailable ? "Update plugin" : "Install plugin";
    /// <summary>
    /// Needs Premiere installed and no exclusive job of any kind, including a panel install.
    /// </summary>
    public bool CanInstallPremiere => busyAction is null && Premiere.AppInstalled;
    public bool PremiereKeySaved => Premiere.KeySaved;
    public string PremiereKeyLabel => Premiere.KeySaved ? "Saved" : "Not set";
    public CheckState PremiereKeyDot => Premiere.KeySaved ? CheckState.Ok : CheckState.Attention;
    public string SavePremiereKeyLabel => busyAction == "premiere-key" ? "Checking…" : "Save key";

    public string PremiereKeyField
    {
        get => premiereKeyField;
        set
        {
            if (Set(ref premiereKeyField, value))
            {
                Raise(nameof(CanSavePremiereKey));
            }
        }
    }

    /// <summary>
    /// Whitespace-only input cannot be saved. SavePremiereKey trims the same way.
    /// </summary>
    public bool CanSavePremiereKey => busyAction is null && PremiereKeyField.Trim().Length > 0;
    public Notice? PremiereNotice { get => premiereNotice; private set => Set(ref premiereNotice, value); }
    public Notice? PremiereKeyNotice { get => premiereKeyNotice; private set => Set(ref premiereKeyNotice, value); }
    public Notice? PremiereAINotice { get => premiereAINotice; private set => Set(ref premiereAINotice, value); }

    public bool KeepPremiereUpdated
    {
        get => keepPremiereUpdated;
        // Any change forces a Premiere check at once, which re-runs ApplyPremiereUpdate and sets
        // or clears the waiting notice.
        set { if (Set(ref keepPremiereUpdated, value)) RefreshPremiere(force: true); }
    }
    public Notice? PremiereUpdateNotice { get => premiereUpdateNotice; private set => Set(ref premiereUpdateNotice, value); }

    private void RaisePremiereBusy()
    {
        Raise(nameof(PremiereInstallLabel));
        Raise(nameof(CanInstallPremiere));
        Raise(nameof(SavePremiereKeyLabel));
        Raise(nameof(CanSavePremiereKey));
    }

    /// <summary>
    /// Reads Premiere's own state every time; the slower plugin and panel check runs at most every
    /// 20 seconds and repairs or updates the plugin when it needs it.
    /// </summary>
    private void RefreshPremiere(bool force = false)
    {
        // Nothing runs in preview or when Premiere support is not part of this build.
        if (IsPreview || !PremiereService.Shipped)
        {
            return;
        }
        // The quick stage runs on every call: installed and running state, bundled versions from
        // BundleInfo, the installed QE version and whether a key is saved.
        var bundle = BundleInfo.Current;
        Premiere = Premiere with
        {
            AppInstalled = PremiereService.AppInstalled(),
            AppRunning = PremiereService.AppRunning(),
            BundledVersion = bundle?.PremiereVersion,
            QeBundled = bundle?.PremiereQeVersion,
            QeVersion = PremiereService.QeVersion(),
            KeySaved = PremiereService.KeySaved()
        };
        // The slow stage is skipped while a check is still running. Unforced calls also wait 20
        // seconds from the last start. Example: a tick 12 seconds after a check returns here,
        // while a tab switch at that moment runs it unless the earlier check is still in flight.
        if (premiereCheckRunning || (!force && DateTimeOffset.Now - lastPremiereCheck < TimeSpan.FromSeconds(20)))
        {
            return;
        }
        lastPremiereCheck = DateTimeOffset.Now;
        foreach (AIRow row in PremiereAIRows)
        {
            row.Link = AISetup.PremiereLink(row.Engine);
            // As for After Effects: rules are written or removed once per engine per run,
            // depending on the license when that engine is first seen connected.
            if (row.Link == AILink.Connected && premiereRulesWritten.Add(row.Engine))
            {
                if (IsLicensed)
                {
                    AISetup.WriteRules(row.Engine, AIRules.Premiere);
                }
                else
                {
                    AISetup.RemoveRules(row.Engine, AIRules.Premiere);
                }
            }
        }
        premiereCheckRunning = true;
        _ = Task.Run(async () =>
        {
            // The hub starts only for an installed Premiere during an active session, matching
            // CheckSession, which stops it when the session goes inactive.
            if (Premiere.AppInstalled && sessionActive)
            {
                await PremiereService.EnsureHub().ConfigureAwait(false);
            }
            // These awaits continue on pool threads. Their results reach shared state only through
            // the post below.
            var (version, needsRepair) = await PremiereService.PluginState().ConfigureAwait(false);
            var seen = await PremiereService.PanelSeen().ConfigureAwait(false);
            Dispatcher.UIThread.Post(() =>
            {
                premiereCheckRunning = false;
                Premiere = Premiere with { PluginVersion = version, PluginChecked = true, PanelSeen = seen };
                UpdateTiles();
                // A repair takes precedence over an update and is tried once per run. When a
                // repair starts, ApplyPremiereUpdate waits for the next check, which the repair's
                // own forced refresh triggers.
                if (needsRepair && !premiereRepairTried)
                {
                    premiereRepairTried = true;
                    InstallPremiere(PremiereInstallReason.Repair);
                    return;
                }
                ApplyPremiereUpdate();
            });
        });
    }

    /// <summary>
    /// Selects the success message and the telemetry reason in InstallPremiere.
    /// </summary>
    private enum PremiereInstallReason { Manual, Repair, Update }

    /// <summary>
    /// A copy ObraRa itself installed is replaced while Premiere is closed, which it may not be
    /// for hours; said out loud and left alone until then. A failed install is not retried forever
    /// either, or a permissions problem would install and fail in a loop.
    /// </summary>
    private void ApplyPremiereUpdate()
    {
        // The notice is rebuilt on each call, so it disappears once Premiere closes or the update
        // has been tried. Example: with an update available and Premiere running, the tile reads
        // "Update after closing". Once Premiere is closed and nothing is busy, the install starts
        // and the notice clears.
        Notice? notice = null;
        if (KeepPremiereUpdated && Premiere.UpdateAvailable && !premiereUpdateTried)
        {
            if (PremiereService.AppRunning())
            {
                notice = new(NoticeKind.Info, "Plugin " + Premiere.BundledVersion + " is waiting. It installs as soon as Premiere Pro is closed.");
            }
            else if (busyAction is null)
            {
                // Marked before the install, so the retry limit holds even when the install fails.
                premiereUpdateTried = true;
                InstallPremiere(PremiereInstallReason.Update);
            }
        }
        PremiereUpdateNotice = notice;
        UpdateTiles();
    }

    public void InstallPremiere() => InstallPremiere(PremiereInstallReason.Manual);

    /// <summary>
    /// Node is installed first when the machine has none.
    /// </summary>
    private void InstallPremiere(PremiereInstallReason reason)
    {
        // Serves manual clicks, repairs and automatic updates alike. It stops the Premiere hub,
        // installs Node when AISetup finds none, installs the plugin and starts the hub again.
        // Whether Premiere was running is captured up front for the manual message.
        if (busyAction is not null || IsPreview)
        {
            return;
        }
        busyAction = "premiere";
        PremiereNotice = null;
        RaisePremiereBusy();
        UpdateTiles();
        bool running = Premiere.AppRunning;

        _ = Task.Run(async () =>
        {
            Notice notice;
            try
            {
                // The hub is stopped before files are replaced. On failure it stays stopped until
                // the forced refresh posted below calls EnsureHub again.
                PremiereService.StopHub();
                if (AISetup.Node() is null)
                {
                    await NodeRuntime.Install().ConfigureAwait(false);
                }
                await PremiereService.Install().ConfigureAwait(false);
                await PremiereService.EnsureHub().ConfigureAwait(false);
                // Empty when the bundle has no Premiere version, so the messages then read without
                // a number.
                var version = BundleInfo.Current?.PremiereVersion ?? "";
                var text = reason switch
                {
                    PremiereInstallReason.Repair =>
                        "ObraRa for Premiere was registered again after a change in Premiere's plugin list. Restart Premiere Pro if ObraRa is missing under Window → UXP Plugins.",
                    PremiereInstallReason.Update =>
                        "ObraRa for Premiere " + version + " was installed automatically.",
                    _ => running
                        ? "ObraRa for Premiere " + version + " is installed. Restart Premiere Pro, then open Window → UXP Plugins → ObraRa."
                        : "ObraRa for Premiere " + version + " is installed. In Premiere Pro, open Window → UXP Plugins → ObraRa."
                };
                notice = new Notice(NoticeKind.Success, text);
                // Success and failure each send one telemetry event, with the reason in lower
                // case, for example "update".
                Telemetry.Send("premiere_plugin_installed", new JsonObject
                {
                    ["plugin_version"] = version, ["reason"] = reason.ToString().ToLowerInvariant(),
                    ["licensed"] = IsLicensed
                });
            }
            catch (Exception problem) when (problem is PremiereException or AfterEffectsException or
                HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
            {
                notice = new Notice(NoticeKind.Error, problem.Message);
                Telemetry.Send("premiere_install_failed", new JsonObject { ["reason"] = reason.ToString().ToLowerInvariant() });
            }
            // Frees the slot, shows the outcome and forces a fresh Premiere check, so the version
            // and tile follow the install.
            Dispatcher.UIThread.Post(() =>
            {
                busyAction = null;
                PremiereNotice = notice;
                RaisePremiereBusy();
                RefreshPremiere(force: true);
                UpdateTiles();
            });
        });
    }

    public void SavePremiereKey()
    {
        // Ignores empty input, a busy slot and preview. Only a result equal to true counts as
        // saved; anything else is a failure. On success the field is emptied. On failure
        // PremiereService.LastNotice explains, with a generic text when it has none.
        var key = PremiereKeyField.Trim();
        if (key.Length == 0 || busyAction is not null || IsPreview)
        {
            return;
        }
        busyAction = "premiere-key";
        PremiereKeyNotice = null;
        RaisePremiereBusy();
        _ = Task.Run(async () =>
        {
            var saved = await PremiereService.SaveKey(key, AppPaths.PublicKey).ConfigureAwait(false) == true;
            Dispatcher.UIThread.Post(() =>
            {
                busyAction = null;
                if (saved)
                {
                    PremiereKeyField = "";
                }
                PremiereKeyNotice = saved
                    ? new(NoticeKind.Success, "The plugin's local key is saved. Restart Premiere Pro if it was already open.")
                    : new(NoticeKind.Error, PremiereService.LastNotice ?? "The key could not be saved.");
                RaisePremiereBusy();
                RefreshPremiere(force: true);
            });
        });
    }

    /// <summary>
    /// Runs synchronously with no busy check. The unforced refresh still updates the key label at
    /// once, since KeySaved is read in the quick stage.
    /// </summary>
    public void RemovePremiereKey()
    {
        PremiereService.RemoveKey();
        PremiereKeyNotice = new(NoticeKind.Info, "Key removed from this computer.");
        RefreshPremiere();
    }

    /// <summary>
    /// Blocked while any row in either list is connecting, so After Effects and Premiere
    /// connections never run together. Only AfterEffectsException becomes a notice, and a forced
    /// Premiere check then reads the new link.
    /// </summary>
    public void ConnectPremiereAI(AIRow row)
    {
        if (PremiereAIRows.Any(r => r.Busy) || AIRows.Any(r => r.Busy))
        {
            return;
        }
        row.Busy = true;
        PremiereAINotice = null;
        _ = Task.Run(async () =>
        {
            Notice notice;
            try
            {
                await AISetup.ConnectPremiere(row.Engine).ConfigureAwait(false);
                notice = new Notice(NoticeKind.Success, $"{row.Title} can work in Premiere now. Start a new chat there.");
            }
            catch (AfterEffectsException problem)
            {
                notice = new Notice(NoticeKind.Error, problem.Message);
            }
            Dispatcher.UIThread.Post(() =>
            {
                row.Busy = false;
                PremiereAINotice = notice;
                RefreshPremiere(force: true);
            });
        });
    }

    /// <summary>
    /// Same first-match order as UpdateTiles. The waiting notice is tested before UpdateAvailable,
    /// so a pending update with Premiere open reads "Update after closing" rather than "Update
    /// ready".
    /// </summary>
    private void UpdatePremiereTile(LinkTile tile)
    {
        var status = Premiere;
        if (busyAction == "premiere")
        {
            tile.Value = "Installing…";
            tile.State = CheckState.Working;
        }
        else if (!status.AppInstalled)
        {
            tile.Value = "Premiere missing";
            tile.State = CheckState.Idle;
        }
        else if (!status.PluginChecked)
        {
            tile.Value = "Checking…";
            tile.State = CheckState.Working;
        }
        else if (status.PluginVersion is null)
        {
            tile.Value = "Plugin missing";
            tile.State = CheckState.Attention;
        }
        else if (PremiereUpdateNotice is not null)
        {
            tile.Value = "Update after closing";
            tile.State = CheckState.Attention;
        }
        else if (status.UpdateAvailable)
        {
            tile.Value = "Update ready";
            tile.State = CheckState.Attention;
        }
        else if (PanelLinked)
        {
            tile.Value = "Linked";
            tile.State = CheckState.Ok;
        }
        else
        {
            tile.Value = status.AppRunning ? "Panel closed" : "Closed";
            tile.State = CheckState.Idle;
        }
    }

    /// <summary>What a deliverable looks like when the plugin is already installed and the panel is up.</summary>
    private void LoadPremierePreview()
    {
        // Premiere sample with the panel seen 3 seconds ago, under the 60-second limit, so the
        // tile and the panel row read as linked.
        Premiere = new()
        {
            AppInstalled = true, AppRunning = true,
            PluginVersion = "1.0.0", PluginChecked = true, BundledVersion = "1.0.0",
            QeVersion = "1.0.0", QeBundled = "1.0.0",
            KeySaved = false, PanelSeen = 3
        };
        PremiereAIRows[0].Link = AILink.Connected;
        PremiereAIRows[1].Link = AILink.Disconnected;
    }

    // ---- Setup guide ---------------------------------------------------------------------------
    // Three checklists, one per place setup breaks: the panel itself, Figma and the Claude
    // connection. Each names the exact next thing and each done step ticks itself as facts
    // change: 'Already linked before' from the saved record and 'Right now' the moment the panel
    // answers. Once a step has happened at least once, that link record keeps every step done no
    // matter what the apps report - After Effects closed is not the same problem as After Effects
    // never having reached the panel, and the guide must not undo progress the next time the
    // tabs are opened.

    private static string SetupFile => Path.Combine(AppPaths.Support, "setup.json");

    /// <summary>
    /// The saved record of "this has worked before". Needed because the checklist must keep steps
    /// done once a link happens, even after an app restart.
    /// </summary>
    private void LoadSetupProgress()
    {
        // A key that reads as null leaves its flag false.
        var saved = Json.ReadObject(SetupFile);
        aeLinkedOnce = Json.Bool(saved, "afterEffectsLinked") ?? false;
        figmaLinkedOnce = Json.Bool(saved, "figmaLinked") ?? false;
    }

    /// <summary>
    /// Flags only ever go from false to true here, and the file is written only when one flips, so
    /// most calls, one per UpdateTiles, return without disk access. Any session in the snapshot
    /// counts, not only live ones. Write failures are ignored; the flag stays true in memory and
    /// the next flip writes both again.
    /// </summary>
    private void NoteSetupProgress()
    {
        if (IsPreview)
        {
            return;
        }
        bool changed = false;
        if (AfterEffects.BridgeOnline && !aeLinkedOnce)
        {
            aeLinkedOnce = true;
            changed = true;
        }
        if (Snapshot.Sessions.Count > 0 && !figmaLinkedOnce)
        {
            figmaLinkedOnce = true;
            changed = true;
        }
        if (!changed)
        {
            return;
        }
        try
        {
            AppPaths.EnsureSupport();
            File.WriteAllText(SetupFile, new JsonObject
            {
                ["afterEffectsLinked"] = aeLinkedOnce,
                ["figmaLinked"] = figmaLinkedOnce
            }.ToJsonString(Json.Pretty));
        }
        catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException) { }
    }

    public bool ShowSetupAgain
    {
        get => showSetupAgain;
        set
        {
            if (!Set(ref showSetupAgain, value))
            {
                return;
            }
            RaiseSetup();
        }
    }

    /// <summary>Walks through the setup again from the start, even when everything already works.</summary>
    public void ShowSetupChecklists()
    {
        // The flag is set before the tab changes, so the After Effects checklist is already
        // visible when its tab appears.
        ShowSetupAgain = true;
        Tab = MainTab.AfterEffects;
    }

    /// <summary>
    /// The checklist properties build new objects on every read, so raising them is what makes the
    /// window pick up new steps and notices.
    /// </summary>
    private void RaiseSetup()
    {
        Raise(nameof(AfterEffectsChecklist));
        Raise(nameof(FigmaChecklist));
        Raise(nameof(AIChecklist));
        Raise(nameof(ShowAfterEffectsChecklist));
        Raise(nameof(ShowFigmaChecklist));
        Raise(nameof(ShowAIChecklist));
        Raise(nameof(SetupSettingsNotice));
    }

    /// <summary>
    /// Filled only when CopySetupPrompt is called with the key "settings". The checklists use "ae",
    /// "figma" and "ai".
    /// </summary>
    public Notice? SetupSettingsNotice => setupNotices.GetValueOrDefault("settings");

    /// <summary>
    /// A checklist shows while it has an open step, or after ShowSetupChecklists. Dismissing any
    /// checklist clears ShowSetupAgain for all three.
    /// </summary>
    private bool SetupVisible(SetupChecklist list) => !list.Complete || ShowSetupAgain;
    public bool ShowAfterEffectsChecklist => SetupVisible(AfterEffectsChecklist);
    public bool ShowFigmaChecklist => SetupVisible(FigmaChecklist);
    public bool ShowAIChecklist => SetupVisible(AIChecklist);

    /// <summary>
    /// Each checklist gets a copy-prompt action bound to its key, the last notice stored under that
    /// key, and a dismiss action.
    /// </summary>
    private SetupChecklist Checklist(string key, string title, IReadOnlyList<SetupStep> steps)
        => new(title, steps, () => CopySetupPrompt(key), setupNotices.GetValueOrDefault(key),
            () => ShowSetupAgain = false);

    public SetupChecklist AfterEffectsChecklist
    {
        get
        {
            var status = AfterEffects;
            // An installed version in one of the legacy folders does not count. Example: a panel
            // found in a legacy folder gives "Replace the old panel" with an "Update panel"
            // button, even though a version is installed.
            bool legacy = status.InstalledFolder is { } installed && status.LegacyCopies.Contains(installed);
            // The step is done when some version is installed and it is not a legacy copy.
            bool done = status.InstalledVersion is not null && !legacy;
            var files = new SetupStep("ae.install", legacy ? "Replace the old panel" : "Install the panel", done);
            if (!done)
            {
                // No bundled panel and no developer symlink means this build lacks the files, so
                // the step points to a new download instead of an install that could not run.
                if (status.BundledVersion is null && !status.IsDeveloperCopy)
                {
                    files.Detail = "This copy of ObraRa is incomplete, the panel and plugin files that ship with it are missing. "
                        + "Download ObraRa again from plugin-suite.example and install it once more.";
                    files.ActionTitle = "Download ObraRa";
                    files.Run = () => Shell.Open("https://plugin-suite.example");
                }
                else
                {
                    if (legacy)
                    {
                        files.Detail = "An older ObraRa panel is installed. The new one replaces it.";
                    }
                    files.ActionTitle = legacy ? "Update panel" : "Install panel";
                    files.Run = () => InstallPanel();
                }
            }

            // Both later steps tick from the current state or from the saved first link, so
            // closing After Effects after a successful link keeps them done.
            var open = new SetupStep("ae.open", "Open After Effects", status.AppRunning || aeLinkedOnce);
            if (status.AppInstalled)
            {
                open.Detail = "Already open while the panel was installed? Quit it and open it again.";
                open.ActionTitle = "Open After Effects";
                open.Run = AfterEffectsApp.Open;
            }
            else
            {
                open.Detail = "After Effects was not found in Program Files.";
            }

            var panel = new SetupStep("ae.panel", "Open the ObraRa panel", status.BridgeOnline || aeLinkedOnce)
            { Detail = "In After Effects, choose Window, then Extensions, then ObraRa. This step ticks itself once the panel answers." };

            return Checklist("ae", "Set up After Effects", [files, open, panel]);
        }
    }

    public SetupChecklist FigmaChecklist
    {
        get
        {
            // The file step follows HasPluginFiles. Import and run both follow figmaLinkedOnce, so
            // they tick together once the first session appears.
            bool prepared = HasPluginFiles;
            var files = new SetupStep("figma.files", "Prepare the plugin files", prepared);
            if (!prepared)
            {
                if (FigmaPlugin.BundledFolder is not null)
                {
                    files.Detail = "ObraRa Agent is installed from files on this computer, Figma does not list it in the Community.";
                    files.ActionTitle = "Prepare files";
                    // Moves the Figma tab's notice into this checklist's notice slot and clears
                    // the tab's copy, so it shows in one place.
                    files.Run = () =>
                    {
                        PreparePluginFiles();
                        setupNotices["figma"] = FigmaNotice!;
                        FigmaNotice = null;
                        RaiseSetup();
                    };
                }
                else
                {
                    files.Detail = "This copy of ObraRa is incomplete, the plugin files that ship with it are missing. "
                        + "Download ObraRa again from plugin-suite.example.";
                    files.ActionTitle = "Download ObraRa";
                    files.Run = () => Shell.Open("https://plugin-suite.example");
                }
            }

            var import = new SetupStep("figma.import", "Import the plugin in Figma", figmaLinkedOnce)
            { Detail = "In the Figma desktop app, open the main menu, then Plugins, then Development, then Import plugin from manifest. "
                + "Paste the path into the file name field and pick manifest.json." };
            // The copy-path button appears only once the files exist, so there is a manifest to
            // point at.
            if (prepared)
            {
                import.ActionTitle = "Copy path";
                import.Run = () =>
                {
                    Clipboard.SetText(FigmaPlugin.LocalManifest);
                    setupNotices["figma"] = new(NoticeKind.Success, "The path is on your clipboard. Paste it in the Figma file dialog.");
                    RaiseSetup();
                };
            }

            var run = new SetupStep("figma.run", "Run ObraRa Agent in a file", figmaLinkedOnce)
            { Detail = "In any Figma file, choose Plugins, then Development, then ObraRa Agent. Keep ObraRa open while you work." };
            if (FigmaPlugin.FigmaInstalled)
            {
                run.ActionTitle = "Open Figma";
                run.Run = FigmaPlugin.OpenFigma;
            }
            else
            {
                run.ActionTitle = "Get Figma";
                run.Run = () => Shell.Open(FigmaDownload);
            }

            return Checklist("figma", "Set up Figma", [files, import, run]);
        }
    }

    public SetupChecklist AIChecklist
    {
        get
        {
            // Any link state other than NotInstalled and AppNotOpened counts as an installed app,
            // including PanelMissing.
            bool claudeReady = AIRows[0].Link is not AILink.NotInstalled and not AILink.AppNotOpened;
            bool codexReady = AIRows[1].Link is not AILink.NotInstalled and not AILink.AppNotOpened;
            var app = new SetupStep("ai.app", "Install Claude or Codex", claudeReady || codexReady);
            if (!(claudeReady || codexReady))
            {
                // An installed Claude app whose Code tab has never been opened gets instructions
                // but no button.
                if (AIRows[0].Link == AILink.AppNotOpened)
                {
                    app.Detail = "The Claude app is installed. Open it, sign in and open its Code tab once, that installs Claude Code.";
                }
                else
                {
                    app.Detail = "Install the Claude app, sign in and open its Code tab once. Codex works as well.";
                    app.ActionTitle = "Get Claude";
                    app.Run = () => Shell.Open(ClaudeDownload);
                }
            }

            var license = new SetupStep("ai.license", "Add your ObraRa Pro license", IsLicensed);
            if (!IsLicensed)
            {
                license.Detail = "The AI tools are part of ObraRa Pro.";
                license.ActionTitle = "Open settings";
                license.Run = () => Tab = MainTab.Settings;
            }

            bool connected = AIRows.Any(r => r.Link == AILink.Connected);
            // The connect step targets Claude unless only Codex is ready. Example: Claude
            // NotInstalled and Codex Disconnected gives "Connect Codex".
            var row = claudeReady || !codexReady ? AIRows[0] : AIRows[1];
            var connect = new SetupStep("ai.connect", "Connect " + row.Title, connected);
            if (!connected)
            {
                // Without an installed panel, the connect button is replaced by a jump to the
                // After Effects tab.
                if (AfterEffects.InstalledVersion is null)
                {
                    connect.Detail = "Install the After Effects panel first, the tools come with it.";
                    connect.ActionTitle = "Go to After Effects";
                    connect.Run = () => Tab = MainTab.AfterEffects;
                }
                else
                {
                    connect.Detail = "ObraRa brings its own runtime for the tools, nothing else to install. Start a new chat afterwards.";
                    // The title reads "Connecting…" only when RaiseSetup runs during the
                    // connection, as it does through UpdateTiles when ConnectAI starts.
                    connect.ActionTitle = AIRows.Any(r => r.Busy) ? "Connecting…" : "Connect";
                    connect.Run = () => ConnectAI(row);
                }
            }

            return Checklist("ai", "Set up AI", [app, license, connect]);
        }
    }

    /// <summary>
    /// Everything the setup guides know, paste-ready for ChatGPT or any other assistant. Built from
    /// the same facts the checklists read, so the prompt can never say one thing while the app
    /// shows another.
    /// </summary>
    public string SetupPrompt
    {
        get
        {
            // Builds a plain-text prompt from the same fields the checklists read. Each AI link
            // maps to a phrase, and the fallback phrase is "connected".
            var ae = AfterEffects;
            // Example: version 1.4.0 installed and not answering now but linked before gives
            // "1.4.0 installed, linked before".
            string panel = ae.InstalledVersion is { } found
                ? found + " installed" + (ae.BridgeOnline ? " and linked" : aeLinkedOnce ? ", linked before" : ", not linked yet")
                : "not installed";
            if (ae.LegacyCopies.Count > 0)
            {
                panel += ", older copies in " + string.Join(", ", ae.LegacyCopies);
            }
            if (ae.BundledVersion is null)
            {
                panel += ", the app is missing its bundled panel";
            }
            string appState = ae.AppInstalled ? ae.AppRunning ? "installed, running" : "installed, closed" : "not found in Program Files";
            string figmaState = string.Join(", ", FigmaPlugin.FigmaInstalled ? "desktop app installed" : "desktop app not found",
                HasPluginFiles ? "plugin files prepared" : "plugin files not prepared",
                Snapshot.LiveSessions.Any() ? "plugin running" : figmaLinkedOnce ? "linked before" : "not linked yet");
            string aiState = string.Join(", ", AIRows.Select(r => $"{r.Title} {r.Link switch
            {
                AILink.NotInstalled => "not installed",
                AILink.AppNotOpened => "app installed, Code tab not opened yet",
                AILink.PanelMissing => "installed, waiting for the panel",
                AILink.Disconnected => "not connected",
                AILink.Outdated => "connection needs an update",
                _ => "connected"
            }}"));

            // Only error notices go in, unlike ReportProblem, which also includes success texts.
            var problems = new[] { PanelNotice, FigmaNotice, AINotice, SettingsNotice }
                .Where(n => n is { Kind: NoticeKind.Error })
                .Select(n => n!.Text)
                .ToList();

            var lines = new List<string>
            {
                $"I'm setting up ObraRa, which connects After Effects, Figma and AI assistants. Read the setup guide at {SetupGuideUrl} and walk me through it one step at a time. Wait for me after each step.",
                "",
                "My setup:",
                $"Computer: Windows {Environment.OSVersion.Version}, {RuntimeInformation.OSArchitecture}",
                $"ObraRa app: {Versions.App}, {(IsLicensed ? "Pro license" : "free version")}",
                $"After Effects: {appState}",
                $"After Effects panel: {panel}",
                $"Figma: {figmaState}",
                $"AI: {aiState}"
            };
            if (problems.Count > 0)
            {
                lines.Add("Message in the ObraRa app: " + string.Join(" | ", problems));
            }
            lines.AddRange([
                "",
                "If you can run commands on my computer (Claude Code, Codex), check each step yourself and ask me before you change anything. Never ask for my license key.",
                "",
                "If you cannot open the guide: 1. After Effects tab, Install panel, then open After Effects and choose Window, Extensions, ObraRa. 2. Figma tab, Prepare files, then in the Figma desktop app Plugins, Development, Import plugin from manifest, paste the path, pick manifest.json, then run ObraRa Agent. 3. AI tab, Connect next to Claude Code or Codex, then start a new chat."
            ]);
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Stores the confirmation under the caller's key, so it appears in that checklist only, then
    /// raises the checklists to show it.
    /// </summary>
    public void CopySetupPrompt(string key)
    {
        Clipboard.SetText(SetupPrompt);
        setupNotices[key] = new(NoticeKind.Success, "Setup prompt copied. Paste it into ChatGPT, Claude or another AI assistant.");
        RaiseSetup();
    }
}
