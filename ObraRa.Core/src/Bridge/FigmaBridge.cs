using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.Imports;
using ObraRa.Core.Http;
using ObraRa.Core.Licensing;

namespace ObraRa.Core.Bridge;

/// Localhost bridge between the Figma plugin and the AI agents' CLI. It runs
/// inside the ObraRa process, so commands reach Figma only while the app is open.
///
/// Plugin side: the plugin says hello with its file context, then keeps one
/// blocking GET /next that the bridge holds until a command is queued or the
/// poll window ends, and posts each result back. Sessions are kept after the
/// plugin says bye, marked closed, and forgotten after two hours.
///
/// Agent side (token header): /status lists the sessions, /context returns the
/// context of the matching session plus the others, /exec queues a command and
/// answers once the plugin ran it, /pull turns the Figma selection into an
/// import and /frame creates a frame at a given size.
///
/// Imports: the plugin can also send the Figma selection (POST /push) and read
/// or create the After Effects composition (GET and POST /comp).
///
/// Security: every request must name a local host, which keeps DNS rebinding
/// out; plugin routes refuse any real Origin, agent routes need the token and
/// no Origin at all.
public sealed class FigmaBridge : IDisposable
{
    public const int ApiVersion = 3;
    // Plugin builds older than this get no frame or pull jobs.
    private const int ActionsPluginVersion = 6;

    // Checked on every licensed call, so a changed plan applies to agents
    // that were already connected.
    public static Func<bool> LicenseCheck { get; set; } =
        () => LicenseService.Load().IsActive;

    // Editors with a session, for the plugin's /agent answer.
    public static Func<IReadOnlyList<(string Editor, bool Connected)>> ConnectedAI { get; set; } =
        () => [];

    private const string LicenseMessage =
        "The Figma import is part of ObraRa Pro. Get it at upgrade.example/pro, " +
        "then add your license key in the ObraRa app under Settings.";

    private const string RestartPluginMessage =
        "The ObraRa plugin in Figma is an older build. Close it and run it again.";

    private static readonly TimeSpan LiveWindow = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan StaleWindow = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ForgetWindow = TimeSpan.FromHours(2);
    // How long a command waits for a file that stopped polling before saying so.
    private static readonly TimeSpan StaleWait = TimeSpan.FromSeconds(180);
    private static readonly TimeSpan PollWindow = TimeSpan.FromSeconds(25);

    // Events by which a person has been using the file, the rest are the
    // plugin reacting to itself or polling again.
    private static readonly HashSet<string> ActivityReasons =
        ["selection", "page", "viewport", "visibility"];

    private readonly int port;
    private readonly HashSet<string> allowedHosts;
    private readonly object gate = new();
    private readonly DateTimeOffset started = DateTimeOffset.Now;
    private readonly Dictionary<string, Session> sessions = [];
    private readonly List<Job> jobs = [];
    private readonly Dictionary<string, Pending> pending = [];
    private readonly CancellationTokenSource lifetime = new();
    private readonly IAfterEffectsLink afterEffects;

    private HttpServer? server;
    private DateTimeOffset? lastClientRequest;
    private bool listening;
    private bool paused;
    private bool portBlocked;
    private int generation;
    private string? lastError;
    private int jobsRun;

    public FigmaBridge(int? port = null, ImportService? imports = null, IAfterEffectsLink? afterEffects = null)
    {
        this.port = port ?? AppPaths.FigmaPort;
        allowedHosts = [$"localhost:{this.port}", $"127.0.0.1:{this.port}", $"[::1]:{this.port}"];
        Token = BridgeCredentials.LoadOrCreate(this.port);
        Imports = imports ?? new ImportService(null);
        this.afterEffects = afterEffects ?? new AfterEffectsLink();
    }

    public string Token { get; }
    public int Port => port;
    public ImportService Imports { get; }
    public Func<IFigmaFocus>? FocusFactory { get; set; }

    public event Action<BridgeSnapshot>? Updated;

    public void Start()
    {
        int current;
        lock (gate) current = generation;
        // Attempt 0 with the current generation; a later Pause or Resume makes this loop give up.
        _ = Task.Run(() => Listen(0, current));
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                // The forget sweep runs every 5 s even with no requests, and the snapshot is
                // republished so state names age.
                lock (gate) Prune();
                Publish();
            }
        });
    }

    /// Stops listening while another user is active on the computer, without
    /// losing anything: the queue stays in memory, held commands keep waiting,
    /// and the plugin finds the bridge again when it resumes.
    public void Pause()
    {
        HttpServer? stopping;
        lock (gate)
        {
            if (paused) return;
            paused = true;
            // Bumping the generation makes any listen loop or retry already running treat itself
            // as superseded.
            generation++;
            stopping = server;
            server = null;
            listening = false;
            portBlocked = false;
            lastError = "Paused while another user is active on this computer.";
        }
        // Disposed outside the lock since its loop continuation takes `gate` itself.
        stopping?.Dispose();
        Publish();
    }

    public void Resume()
    {
        int current;
        lock (gate)
        {
            if (!paused) return;
            paused = false;
            current = ++generation;
            lastError = null;
        }
        _ = Task.Run(() => Listen(0, current));
    }

    // Abandons the listen loop when its bridge was paused or replaced, also if
    // the new one failed as well: the newest attempt owns the port, and a
    // superseded one that coughed up `portBlocked` would pause the live bridge.
    private bool Superseded(int current)
    {
        lock (gate) return paused || current != generation;
    }

    private async Task Listen(int attempt, int current)
    {
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }
        catch (Exception error)
        {
            if (Superseded(current)) return;
            lock (gate)
            {
                listening = false;
                lastError = error is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                    ? $"Port {port} is in use by another process (another ObraRa or a leftover relay)."
                    : $"Could not start the Figma bridge ({error.Message}).";
                // Only an address-in-use failure marks the port blocked; other start errors just
                // retry.
                portBlocked = error is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse };
            }
            Publish();
            await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            // Retries every 30 s until a bind succeeds or the bridge is paused or restarted.
            if (!Superseded(current)) _ = Task.Run(() => Listen(attempt + 1, current));
            return;
        }

        // The bridge may have been paused or restarted while the port was bound.
        if (Superseded(current))
        {
            listener.Stop();
            return;
        }

        var candidate = new HttpServer(listener, Handle);
        lock (gate)
        {
            // Any earlier server is replaced so only one loop answers on the port.
            server?.Dispose();
            server = candidate;
            listening = true;
            lastError = null;
        }
        Publish();

        _ = candidate.Loop.ContinueWith(loop =>
        {
            lock (gate)
            {
                // A replaced or paused server ends quietly without touching the current state.
                if (server != candidate) return;
                server = null;
                listening = false;
            }
            Publish();
            candidate.Dispose();

            // A clean stop means ObraRa closed: timers do not keep the process alive,
            // so no one may still own this port. Rebinding after ordinary I/O disposal
            // would recreate the listener with still-open responses as well.
            if (loop.Exception?.InnerException is null or ObjectDisposedException) return;

            // A break the app did not ask for: start over, the old listener may
            // still be tied up by the request that caused it.
            lock (gate)
            {
                lastError = $"The Figma bridge is restarting ({loop.Exception?.InnerException?.Message ?? loop.Exception?.Message}).";
            }
            Publish();
            // Keeps the same generation, so a Pause during the 2 s delay still stops the restart.
            _ = Task.Delay(2000).ContinueWith(_ => Listen(attempt + 1, current));
        }, TaskScheduler.Default);
    }

    // Judged at that moment: a session holds the /next polling loop while its
    // plugin sits in a read or an import, so the plugin keeping a session
    // alive also keeps it live while it works.
    private static SessionState StateOf(Session s, DateTimeOffset now)
    {
        if (s.ClosedAt != null) return SessionState.Closed;
        var idle = now - s.LastSeen;
        // A held /next always counts as live, however long ago the last new contact was.
        if (s.Waiter != null || idle < LiveWindow) return SessionState.Live;
        if (idle < StaleWindow) return SessionState.Stale;
        return SessionState.Gone;
    }

    private static string StateName(SessionState state) => state.ToString().ToLowerInvariant();

    // Timers belong to the lifetime, not to whoever started them: disposing the
    // HttpServer from its own /pause job would otherwise cancel that same timer
    // from inside its wait. Fires on the thread pool, so callers lock `gate`.
    private CancellationTokenSource Schedule(TimeSpan delay, Action action)
    {
        // Tied to the lifetime so Dispose cancels every pending timer; the returned source
        // cancels just this one. The tie is undone once the timer fired or was cancelled, so
        // polls do not pile registrations on the lifetime, and the source stays cancellable.
        var source = new CancellationTokenSource();
        var tie = lifetime.Token.Register(source.Cancel);
        _ = Task.Delay(delay, source.Token).ContinueWith(t =>
        {
            tie.Dispose();
            if (t.IsCanceled) return;
            lock (gate) action();
            Publish();
        }, TaskScheduler.Default);
        return source;
    }

    private static void ReleaseWaiter(Session s)
    {
        var waiter = s.Waiter;
        if (waiter == null) return;
        // Cancelled before the 204 so the poll timer cannot release a waiter that no longer
        // exists.
        s.WaiterTimer?.Cancel();
        s.WaiterTimer = null;
        s.Waiter = null;
        // The plugin asks again right away and that counts as contact, so the
        // watchdog does not take this pause for a stall.
        s.LastSeen = DateTimeOffset.Now;
        waiter.Respond(204);
    }

    private void Prune()
    {
        var now = DateTimeOffset.Now;
        foreach (var s in sessions.Values.ToList())
        {
            // Closed sessions are timed from the bye, open ones from last contact; both are
            // dropped after two hours.
            if (now - (s.ClosedAt ?? s.LastSeen) <= ForgetWindow) continue;
            ReleaseWaiter(s);
            sessions.Remove(s.Id);
        }
    }

    private static int Seconds(TimeSpan span) => (int)Math.Round(span.TotalSeconds);

    private static JsonObject Describe(Session s, DateTimeOffset now) => new()
    {
        ["session"] = s.Id,
        ["state"] = StateName(StateOf(s, now)),
        ["fileName"] = Json.Copy(s.Info["fileName"]),
        ["page"] = Json.Copy(s.Info["page"]),
        ["pageId"] = Json.Copy(s.Info["pageId"]),
        ["selectionCount"] = Json.Copy(s.Info["selectionCount"]),
        ["pluginVersion"] = Json.Copy(s.Info["pluginVersion"]),
        ["kind"] = Json.Str(s.Info, "kind") ?? "agent",
        ["figmaHidden"] = s.Hidden,
        ["lastSeenSec"] = Seconds(now - s.LastSeen),
        ["lastUserActivitySec"] = s.ActivityAt == null ? null : Seconds(now - s.ActivityAt.Value),
        ["closedSec"] = s.ClosedAt == null ? null : Seconds(now - s.ClosedAt.Value),
        ["connectedMin"] = (int)(now - s.FirstSeen).TotalMinutes,
        ["reconnects"] = s.Reconnects,
        ["longestPollGapSec"] = Seconds(s.MaxGap),
        ["jobs"] = s.Jobs,
    };

    private IReadOnlyList<Session> SortedSessions()
    {
        Prune();
        // Pruning first keeps forgotten sessions out of listings and messages.
        return [.. sessions.Values.OrderByDescending(s => s.LastSeen)];
    }

    private JsonArray ListSessions()
    {
        var now = DateTimeOffset.Now;
        return [.. SortedSessions().Select(s => (JsonNode)Describe(s, now))];
    }

    private static bool FileMatches(string fileName, string? target) =>
        string.IsNullOrEmpty(target) || fileName.Contains(target, StringComparison.OrdinalIgnoreCase);

    // The community plugin only reports in: it must never pick up or hold a
    // queued command, reading and building go through the agent plugin.
    private static bool TakesJobs(Session s) => (Json.Str(s.Info, "kind") ?? "agent") != "community";

    // A live or stale session whose file name contains the target and that
    // takes commands, live ones first, then the most recently used. A session
    // that stopped polling still takes a command, the plugin picks it up once
    // it polls again.
    private Session? PickSession(string? target)
    {
        var now = DateTimeOffset.Now;
        return sessions.Values
            .Where(s => StateOf(s, now) <= SessionState.Stale
                && FileMatches(s.FileName, target) && TakesJobs(s))
            .OrderBy(s => StateOf(s, now) == SessionState.Live ? 0 : 1)
            .ThenByDescending(s => s.ActivityAt ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
    }

    // A command serves its own session; one whose session is no longer live
    // goes to a session of the same file. Only used from the plugin's /next.
    private Job? TakeJob(Session s)
    {
        if (!TakesJobs(s)) return null;
        var now = DateTimeOffset.Now;
        var index = jobs.FindIndex(job =>
        {
            // Jobs are scanned in queue order, so the oldest matching command goes out first.
            if (job.SessionId == s.Id) return true;
            // A job whose own session was forgotten falls through to the target match below; one
            // whose own session is still live stays with it.
            if (job.SessionId != null && sessions.TryGetValue(job.SessionId, out var own))
                return StateOf(own, now) != SessionState.Live && FileMatches(s.FileName, own.FileName);
            // A null or empty target matches any file, so an untargeted job goes to whichever
            // session polls first.
            return FileMatches(s.FileName, job.Target);
        });
        if (index < 0) return null;
        var job = jobs[index];
        jobs.RemoveAt(index);
        return job;
    }

    private void HandOut(Job job, Session s, HttpExchange exchange)
    {
        job.StartedAt = DateTimeOffset.Now;
        s.Jobs++;
        s.LastSeen = DateTimeOffset.Now;
        jobsRun++;
        var node = new JsonObject
        {
            ["id"] = job.Id,
            ["code"] = job.Code,
            ["pageId"] = job.PageId,
        };
        if (job.Kind != null) node["kind"] = job.Kind;
        if (job.Options != null) node["options"] = Json.Copy(job.Options);
        exchange.Respond(200, node);
    }

    private void DispatchJobs()
    {
        // A single pass gives each waiting session at most one job per call; the rest wait for
        // that session's next poll.
        foreach (var s in sessions.Values)
        {
            var waiter = s.Waiter;
            if (waiter == null) continue;
            var job = TakeJob(s);
            if (job == null) continue;
            s.WaiterTimer?.Cancel();
            s.WaiterTimer = null;
            s.Waiter = null;
            HandOut(job, s, waiter);
        }
    }

    private string NotConnectedMessage(string? target)
    {
        var now = DateTimeOffset.Now;
        // Checked first: a live community-only session explains the failure better than a stale
        // agent session would.
        if (sessions.Values.Any(s => StateOf(s, now) == SessionState.Live && !TakesJobs(s)))
            return "Only the ObraRa plugin is open in Figma. Reading and building in the file " +
                "goes through ObraRa Agent, start that one from the plugins menu.";
        // The most recently seen session matching the target decides whether it reads as closed or
        // silent.
        var seen = SortedSessions().FirstOrDefault(s => FileMatches(s.FileName, target));
        if (seen != null)
        {
            if (seen.ClosedAt != null)
            {
                // Whole minutes rounded down, so a bye 90 s ago reads as 1 min.
                var minutes = (int)(now - seen.ClosedAt.Value).TotalMinutes;
                return $"The ObraRa plugin in “{seen.FileName}” was closed {minutes} min ago. " +
                    "Start it again in Figma (right panel “Open ObraRa”, or right-click → Plugins → ObraRa).";
            }
            var silent = (int)(now - seen.LastSeen).TotalMinutes;
            return $"The ObraRa plugin in “{seen.FileName}” has not responded for {silent} min. " +
                "Check Figma and restart the plugin.";
        }
        if (!string.IsNullOrEmpty(target)) return $"No open Figma file matches “{target}”.";
        return "The ObraRa plugin is not connected. Start it in Figma.";
    }

    // A browser cannot forge Origin, so accepting only a missing or "null" one
    // keeps web pages out; the real plugin sends "null" and different files sit
    // at different ports, so neither can be an exact match here.
    private static bool IsFromPlugin(HttpRequest request) =>
        request.Header("origin") is null or "null";

    private bool IsFromClient(HttpRequest request)
    {
        // Browsers always send Origin, so any Origin at all, "null" included, is refused for agent
        // routes.
        if (request.Header("origin") != null) return false;
        var provided = request.Header("x-bridge-token");
        // Fixed-time comparison so response time does not show how much of the token matched.
        return provided != null
            && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(provided), Encoding.UTF8.GetBytes(Token));
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static JsonObject Failure(string message) => new()
    {
        ["ok"] = false,
        ["error"] = message,
    };

    private void Handle(HttpExchange exchange)
    {
        var request = exchange.Request;
        // DNS rebinding sends the attacker's own hostname, which never matches.
        if (!allowedHosts.Contains(request.Header("host") ?? ""))
        {
            exchange.Respond(403, Failure("forbidden host"));
            return;
        }
        if (request.Method == "OPTIONS")
        {
            exchange.Respond(204);
            return;
        }

        // All routing, sessions and queues change under one lock; async handlers go on past it and
        // reply later without holding it.
        lock (gate) Route(exchange);
        Publish();
    }

    // Checked per call, not once at hello: an agent connected earlier picks
    // up a new plan without being restarted.
    private static bool Licensed() => LicenseCheck();

    private void Route(HttpExchange exchange)
    {
        var request = exchange.Request;

        switch ((request.Method, request.Path))
        {
            case ("GET", "/next") or ("POST", "/hello") or ("POST", "/bye") or ("POST", "/result")
                or ("POST", "/push") or ("GET", "/push-status") or ("GET", "/import-settings") or ("POST", "/import-settings")
                or ("GET", "/imports") or ("GET", "/comp") or ("POST", "/comp") or ("GET", "/agent"):
                if (!IsFromPlugin(request))
                {
                    exchange.Respond(403, Error("forbidden"));
                    return;
                }
                switch ((request.Method, request.Path))
                {
                    case ("GET", "/next"): HandleNext(exchange); break;
                    case ("POST", "/hello"): HandleHello(exchange); break;
                    case ("POST", "/bye"): HandleBye(exchange); break;
                    case ("POST", "/result"): HandleResult(exchange); break;
                    case ("POST", "/push"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        // Imports are only begun here; the plugin follows them through
                        // /push-status with the returned id.
                        exchange.Respond(200, new JsonObject { ["id"] = Imports.Submit(request.Json, "Figma") });
                        break;
                    case ("GET", "/push-status"):
                        var id = request.QueryValue("id");
                        var status = id == null ? null : Imports.Status(id);
                        if (status != null) exchange.Respond(200, status);
                        else exchange.Respond(404, new JsonObject { ["state"] = "failed", ["message"] = "Unknown import." });
                        break;
                    // Not awaited: the After Effects health check would otherwise run with `gate`
                    // held.
                    case ("GET", "/import-settings"): _ = HandleImportSettings(exchange); break;
                    case ("POST", "/import-settings"): exchange.Respond(200, Imports.UpdateSettings(request.Json).ToJson()); break;
                    case ("GET", "/imports"):
                        exchange.Respond(200, new JsonObject { ["imports"] = Imports.Recent() });
                        break;
                    case ("GET", "/comp"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        // Not awaited, for the same reason: the After Effects call finishes
                        // outside the lock.
                        _ = HandleActiveComp(exchange);
                        break;
                    case ("POST", "/comp"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        _ = HandleCreateComp(exchange);
                        break;
                    // What the right-panel status shows: the plan state and the agents
                    // wired up on this computer. Connection state changes after launch.
                    case ("GET", "/agent"):
                        var state = LicenseService.Load();
                        var clients = new JsonArray();
                        foreach (var (editor, connected) in ConnectedAI())
                            clients.Add(new JsonObject { ["name"] = editor, ["connected"] = connected });
                        exchange.Respond(200, new JsonObject
                        {
                            ["ok"] = true,
                            ["app"] = Versions.App,
                            ["licensed"] = state.IsActive,
                            ["plan"] = state.Label,
                            ["ai"] = clients,
                            ["commands"] = jobsRun,
                            ["lastCommand"] = lastClientRequest?.ToString("o"),
                        });
                        break;
                }
                break;
            default:
                if (!IsFromClient(request))
                {
                    exchange.Respond(403, Error("forbidden"));
                    return;
                }
                // Set only after the token passed, so rejected callers never show as agent
                // activity.
                lastClientRequest = DateTimeOffset.Now;
                switch ((request.Method, request.Path))
                {
                    case ("GET", "/status"):
                        exchange.Respond(200, new JsonObject
                        {
                            ["version"] = ApiVersion,
                            ["host"] = "app",
                            ["appVersion"] = Versions.App,
                            ["pid"] = Environment.ProcessId,
                            ["uptimeMin"] = (int)(DateTimeOffset.Now - started).TotalMinutes,
                            ["sessions"] = ListSessions(),
                            ["queued"] = jobs.Count,
                        });
                        break;
                    case ("GET", "/context"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        HandleContext(exchange);
                        break;
                    case ("POST", "/exec"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        HandleExec(exchange);
                        break;
                    case ("POST", "/pull"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        HandlePull(exchange);
                        break;
                    case ("POST", "/frame"):
                        if (!Licensed()) { exchange.Respond(402, Failure(LicenseMessage)); break; }
                        HandleFrame(exchange);
                        break;
                    case ("POST", "/stop"):
                        // Agents cannot stop this bridge; it lives and dies with the app process.
                        exchange.Respond(409, Failure("The Figma bridge runs inside the ObraRa app. Quit ObraRa to stop it."));
                        break;
                    default:
                        exchange.Respond(404, Error("not found"));
                        break;
                }
                break;
        }
    }

    private void HandleNext(HttpExchange exchange)
    {
        var id = exchange.Request.QueryValue("session");
        if (id == null || !sessions.TryGetValue(id, out var s) || s.ClosedAt != null)
        {
            exchange.Respond(409, Error("unknown session"));
            return;
        }
        var now = DateTimeOffset.Now;
        // No hold was open, so the plugin was gone since its last answer: that pause is what
        // the watchdog reports.
        if (s.Waiter == null && now - s.LastSeen > s.MaxGap) s.MaxGap = now - s.LastSeen;
        // A second /next for the same session answers the earlier hold with 204 first, so one
        // session never holds two waiters.
        ReleaseWaiter(s);
        s.LastSeen = now;

        var job = TakeJob(s);
        if (job != null)
        {
            HandOut(job, s, exchange);
            return;
        }

        s.Waiter = exchange;
        // The hold times out after the poll window as well, so a lost or half
        // closed connection cannot pin a waiter down.
        s.WaiterTimer = Schedule(PollWindow, () =>
        {
            if (ReferenceEquals(s.Waiter, exchange)) ReleaseWaiter(s);
        });
        exchange.OnPeerClose(() =>
        {
            lock (gate)
            {
                // A newer /next may own the hold by now; only the exchange that closed is cleared,
                // and nothing is answered because the peer is gone.
                if (!ReferenceEquals(s.Waiter, exchange)) return;
                s.WaiterTimer?.Cancel();
                s.WaiterTimer = null;
                s.Waiter = null;
                s.LastSeen = DateTimeOffset.Now;
            }
        });
    }

    private void HandleHello(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var id = Json.Str(body, "session");
        if (id == null || body["info"] is not JsonObject info)
        {
            exchange.Respond(400, Error("bad hello"));
            return;
        }
        var now = DateTimeOffset.Now;
        // A hello for a known id reuses the session, so FirstSeen, Reconnects and the job count
        // survive a plugin restart in the same file.
        if (!sessions.TryGetValue(id, out var s)) sessions[id] = s = new(id, now);
        var reason = Json.Str(body, "reason") ?? "";
        if (reason == "reconnect") s.Reconnects++;
        if (ActivityReasons.Contains(reason)) s.ActivityAt = now;
        // A hello reopens a session that said bye, within the two hours before it is forgotten.
        s.ClosedAt = null;
        s.Info = (JsonObject)info.DeepClone();
        s.Hidden = Json.Bool(body, "hidden") == true;
        // Only moves forward, so a hello carrying no newer time cannot pull LastSeen back behind
        // contact already recorded.
        if (now > s.LastSeen) s.LastSeen = now;
        exchange.Respond(204);
    }

    private void HandleBye(HttpExchange exchange)
    {
        var id = Json.Str(exchange.Request.Json, "session");
        if (id != null && sessions.TryGetValue(id, out var s))
        {
            s.ClosedAt = DateTimeOffset.Now;
            ReleaseWaiter(s);
            // A command queued for this exact session can never run now, free it.
            foreach (var job in jobs.Where(j => j.SessionId == s.Id))
            {
                job.SessionId = null;
                // Leaves an explicit target the agent gave as it stood.
                job.Target ??= s.FileName;
            }
        }
        exchange.Respond(204);
    }

    private void HandleResult(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var id = Json.Str(body, "id");
        // Removing first makes a second result for the same id, or one arriving after the timeout,
        // a silent no-op that is still answered 204.
        if (id != null && pending.Remove(id, out var job))
        {
            job.Timer?.Cancel();
            if (job.Completion is { } completion)
            {
                var ok = Json.Bool(body, "ok") == true;
                var value = Json.Copy(body["value"]);
                var error = Json.Str(body, "error");
                // Runs off the lock, so the callback may take its time or call back into the
                // bridge without holding `gate`.
                _ = Task.Run(() => completion(ok, value, error));
            }
            if (job.Exchange is { } waiter)
                waiter.Respond(200, new JsonObject
                {
                    ["ok"] = Json.Copy(body["ok"]) ?? false,
                    ["value"] = Json.Copy(body["value"]),
                    ["error"] = Json.Copy(body["error"]),
                    ["logs"] = Json.Copy(body["logs"]) ?? new JsonArray(),
                    ["ms"] = Json.Copy(body["ms"]),
                });
        }
        exchange.Respond(204);
    }

    private void HandleContext(HttpExchange exchange)
    {
        var target = exchange.Request.QueryValue("target");
        var session = PickSession(target);
        if (session == null)
        {
            exchange.Respond(503, new JsonObject
            {
                ["ok"] = false,
                ["error"] = NotConnectedMessage(target),
                ["sessions"] = ListSessions(),
            });
            return;
        }
        var now = DateTimeOffset.Now;
        exchange.Respond(200, new JsonObject
        {
            ["ok"] = true,
            ["session"] = Describe(session, now),
            ["context"] = session.Info.DeepClone(),
            ["others"] = new JsonArray([.. SortedSessions()
                .Where(o => !ReferenceEquals(o, session))
                .Select(o => (JsonNode)Describe(o, now))]),
        });
    }

    private void HandleExec(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var code = Json.Str(body, "code");
        if (code == null)
        {
            exchange.Respond(400, Failure("code missing"));
            return;
        }
        var target = Json.Str(body, "target");
        // Negative waits count as zero. With a wait asked for, the command is queued even while no
        // session matches, for a plugin that connects later.
        var waitForPlugin = Math.Max(0, Json.Num(body, "waitForPlugin") ?? 0);
        var session = PickSession(target);
        if (session == null && waitForPlugin == 0)
        {
            exchange.Respond(503, new JsonObject
            {
                ["ok"] = false,
                ["error"] = NotConnectedMessage(target),
                ["sessions"] = ListSessions(),
            });
            return;
        }
        var stale = session != null && StateOf(session, DateTimeOffset.Now) == SessionState.Stale;
        var job = new Job(code, Json.Str(body, "pageId"), session?.Id, target);
        // Example: timeout 60 with a stale file and no wait asked for gives 60 + 180 = 240 s
        // before the 504.
        var runSeconds = Math.Max(1, Json.Num(body, "timeout") ?? 60);
        // A stalled file gets time to come back on top of the run time; without
        // a wait asked for and with a live file, there is no extra time.
        var deadline = TimeSpan.FromSeconds(waitForPlugin > 0 ? waitForPlugin : (stale ? StaleWait.TotalSeconds : 0));
        var waiting = new Pending(exchange, job)
        {
            Timer = Schedule(TimeSpan.FromSeconds(runSeconds + deadline.TotalSeconds), () =>
            {
                // The result or a peer close may have got there first; the pending entry decides
                // who answers.
                if (!pending.Remove(job.Id)) return;
                jobs.Remove(job);
                // StartedAt is set only at hand-out, so it tells a slow run from a command no
                // plugin ever took.
                var message = job.StartedAt != null
                    ? $"The command ran longer than {(int)runSeconds} s (raise --timeout)."
                    : "Figma did not pick up the command." +
                        (job.SessionId != null && sessions.TryGetValue(job.SessionId, out var own) && own.Hidden
                            ? " Figma is in the background and throttles plugins, --front brings it forward."
                            : "") +
                        " " + NotConnectedMessage(target);
                exchange.Respond(504, Failure(message));
            }),
        };
        pending[job.Id] = waiting;
        // A client that gave up stops holding the waiter and can drop its work.
        exchange.OnPeerClose(() =>
        {
            lock (gate)
            {
                // Also keeps the timer from later answering an exchange that is already closed.
                if (!pending.Remove(job.Id, out var dropped)) return;
                dropped.Timer?.Cancel();
                jobs.Remove(job);
            }
        });
        // Queued after the pending entry and timer exist, so a plugin result can never arrive for
        // an id not yet pending.
        jobs.Add(job);
        DispatchJobs();
    }

    private static bool SupportsActions(Session s) =>
        (int)(Json.Num(s.Info, "pluginVersion") ?? 1) >= ActionsPluginVersion;

    // The import settings, plus the After Effects panel version when it is online.
    private async Task HandleImportSettings(HttpExchange exchange)
    {
        var answer = Imports.Settings.ToJson();
        var panel = await afterEffects.Health().ConfigureAwait(false);
        if (panel.Online && panel.Version is { } version) answer["panel"] = version;
        exchange.Respond(200, answer);
    }

    // GET /comp: name, size and background of the composition open in After Effects.
    private async Task HandleActiveComp(HttpExchange exchange)
    {
        try
        {
            var status = await afterEffects.Call("get_status", new JsonObject(), TimeSpan.FromSeconds(20))
                .ConfigureAwait(false);
            var comp = Json.Obj(status, "active_comp");
            var width = comp?["width"]?.GetValue<int>() ?? 0;
            var height = comp?["height"]?.GetValue<int>() ?? 0;
            // A missing size reads as 0, so a comp without width or height counts as none open.
            if (comp == null || width < 1 || height < 1)
            {
                exchange.Respond(404, Failure("No composition is open in After Effects."));
                return;
            }
            var answer = new JsonObject
            {
                ["ok"] = true,
                ["name"] = Json.Str(comp, "name") ?? "Comp",
                ["width"] = width,
                ["height"] = height,
            };
            var background = Json.Str(comp, "background");
            if (background != null) answer["background"] = background;
            exchange.Respond(200, answer);
        }
        catch (Exception error) when (error is AfterEffectsException or HttpRequestException or TaskCanceledException)
        {
            exchange.Respond(503, Failure(error.Message));
        }
    }

    // POST /comp: a composition sized to the frame, with the frame rate and
    // duration of the composition open in After Effects when there is one.
    private async Task HandleCreateComp(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var width = body["width"]?.GetValue<int>() ?? 0;
        var height = body["height"]?.GetValue<int>() ?? 0;
        if (width < 1 || height < 1)
        {
            exchange.Respond(400, Failure("The frame has no size."));
            return;
        }
        var args = new JsonObject
        {
            ["name"] = Json.Str(body, "name") ?? "Figma frame",
            ["width"] = width,
            ["height"] = height,
        };
        if (Json.Str(body, "background") is { } background) args["background"] = background;
        try
        {
            try
            {
                var status = await afterEffects.Call("get_status", new JsonObject(), TimeSpan.FromSeconds(20))
                    .ConfigureAwait(false);
                if (Json.Obj(status, "active_comp") is { } comp)
                {
                    if (comp["fps"]?.GetValue<double>() is { } fps) args["fps"] = fps;
                    if (comp["duration"]?.GetValue<double>() is { } duration) args["duration"] = duration;
                }
            }
            catch (AfterEffectsException) { }
            // Sent as a copy so `args` can still be read for the reply name.
            var created = await afterEffects.Call("create_comp", args.DeepClone().AsObject(),
                TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            exchange.Respond(200, new JsonObject
            {
                ["ok"] = true,
                ["name"] = Json.Str(created, "name") ?? Json.Str(args, "name"),
                ["width"] = width,
                ["height"] = height,
            });
        }
        catch (Exception error) when (error is AfterEffectsException or HttpRequestException or TaskCanceledException)
        {
            exchange.Respond(503, Failure(error.Message));
        }
    }

    // POST /frame: the plugin creates a Figma frame at the given comp size and
    // answers once it is done.
    private void HandleFrame(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var target = Json.Str(body, "target");
        var session = PickSession(target);
        if (session == null)
        {
            exchange.Respond(503, Failure(NotConnectedMessage(target)));
            return;
        }
        if (!SupportsActions(session))
        {
            exchange.Respond(409, Failure(RestartPluginMessage));
            return;
        }
        if (Json.Num(body, "width") is not { } width || Json.Num(body, "height") is not { } height
            || width < 1 || height < 1)
        {
            exchange.Respond(400, Failure("The comp size is missing."));
            return;
        }
        var job = new Job("", null, session.Id, target)
        {
            Kind = "frame",
            Options = new JsonObject
            {
                ["name"] = Json.Str(body, "name") ?? "Comp",
                ["width"] = width,
                ["height"] = height,
                ["background"] = Json.Str(body, "background"),
            },
        };
        var waiting = new Pending(exchange, job)
        {
            Timer = Schedule(TimeSpan.FromSeconds(30), () =>
            {
                if (!pending.Remove(job.Id)) return;
                jobs.Remove(job);
                exchange.Respond(504, Failure("Figma did not answer. Bring Figma to the front and try again."));
            }),
        };
        // No peer-close handler here: a frame request dropped by its client stays queued until the
        // plugin answers or 30 s pass.
        pending[job.Id] = waiting;
        jobs.Add(job);
        // Figma is brought forward before dispatch so a throttled background plugin picks the job
        // up sooner.
        FocusFactory?.Invoke().BringForward();
        DispatchJobs();
    }

    // POST /pull: the Figma selection becomes an import. Figma is brought
    // forward while the plugin reads it, the focus goes back once it answered
    // or timed out, and the client gets the import id right away.
    private void HandlePull(HttpExchange exchange)
    {
        var body = exchange.Request.Json;
        var target = Json.Str(body, "target");
        var session = PickSession(target);
        if (session == null)
        {
            exchange.Respond(503, Failure(NotConnectedMessage(target)));
            return;
        }
        // Older plugin builds do not know this job kind.
        if (!SupportsActions(session))
        {
            exchange.Respond(409, Failure(RestartPluginMessage));
            return;
        }
        var inputs = Json.Obj(body, "options") ?? new JsonObject();
        var importId = Imports.Begin("After Effects", inputs);
        var options = Imports.Settings.Merged(inputs).ToJson();
        // The caller's mode wins over the merged settings and is copied so the node is not shared
        // between two trees.
        if (inputs["mode"] is { } mode) options["mode"] = mode.DeepClone();
        var job = new Job("", null, session.Id, target) { Kind = "pull", Options = options };
        var focus = FocusFactory?.Invoke();
        // No exchange is kept: the client was answered at once, so the completion and the timer
        // report only to the import.
        var waiting = new Pending(null, job, (ok, value, error) =>
        {
            // Focus goes back on both success and failure, and again in the timeout below, so
            // Figma does not stay in front.
            focus?.Restore();
            if (ok && value is JsonObject done) Imports.Attach(importId, done);
            else Imports.Fail(importId, error ?? "Figma did not send the selection.");
        })
        {
            Timer = Schedule(TimeSpan.FromSeconds(300), () =>
            {
                if (!pending.Remove(job.Id)) return;
                jobs.Remove(job);
                focus?.Restore();
                Imports.Fail(importId, "Figma did not answer. Bring Figma to the front and try again.");
            }),
        };
        pending[job.Id] = waiting;
        jobs.Add(job);
        focus?.BringForward();
        DispatchJobs();
        // Answered right away: the work goes on without a client holding open.
        exchange.Respond(200, new JsonObject { ["ok"] = true, ["id"] = importId });
    }

    public BridgeSnapshot Snapshot()
    {
        lock (gate)
        {
            var now = DateTimeOffset.Now;
            return new BridgeSnapshot(
                listening,
                lastError,
                [.. sessions.Values.OrderByDescending(s => s.LastSeen).Select(s =>
                    new BridgeSession(
                        s.Id,
                        StateOf(s, now),
                        s.FileName,
                        Json.Str(s.Info, "page") ?? "",
                        (int)(Json.Num(s.Info, "selectionCount") ?? 0),
                        (int)(Json.Num(s.Info, "pluginVersion") ?? 1),
                        Json.Str(s.Info, "kind") ?? "agent",
                        s.LastSeen,
                        s.Hidden))],
                // Any agent request counts, also one that only asked for the status.
                lastClientRequest,
                jobsRun,
                paused,
                portBlocked);
        }
    }

    private void Publish()
    {
        Updated?.Invoke(Snapshot());
    }

    public void Dispose()
    {
        // Cancelling the lifetime first stops the prune loop and all scheduled timers before the
        // server goes.
        lifetime.Cancel();
        lock (gate)
        {
            server?.Dispose();
            server = null;
            listening = false;
        }
    }

    private sealed class Session
    {
        public Session(string id, DateTimeOffset now)
        {
            Id = id;
            FirstSeen = now;
            LastSeen = now;
            Info = new JsonObject();
        }

        public string Id { get; }
        public DateTimeOffset FirstSeen { get; }
        public DateTimeOffset LastSeen { get; set; }
        public DateTimeOffset? ClosedAt { get; set; }
        public DateTimeOffset? ActivityAt { get; set; }
        public JsonObject Info { get; set; }
        public bool Hidden { get; set; }
        public int Reconnects { get; set; }
        public TimeSpan MaxGap { get; set; }
        public int Jobs { get; set; }
        public HttpExchange? Waiter { get; set; }
        public CancellationTokenSource? WaiterTimer { get; set; }
        /// <summary>
        /// Empty when no hello has given a name; an empty name matches only an empty or missing
        /// target.
        /// </summary>
        public string FileName => Json.Str(Info, "fileName") ?? "";
    }

    private sealed class Job
    {
        public Job(string code, string? pageId, string? sessionId, string? target)
        {
            // A fresh id per command keys it in `pending`, so results for unknown ids are ignored.
            Id = Guid.NewGuid().ToString("D");
            Code = code;
            PageId = pageId;
            SessionId = sessionId;
            Target = target;
        }

        public string Id { get; }
        public string Code { get; }
        public string? PageId { get; }
        public string? SessionId { get; set; }
        public string? Target { get; set; }
        public DateTimeOffset? StartedAt { get; set; }
        public string? Kind { get; set; }
        public JsonObject? Options { get; set; }
    }

    private sealed class Pending
    {
        public Pending(HttpExchange? exchange, Job job, Action<bool, JsonNode?, string?>? completion = null)
        {
            Exchange = exchange;
            Job = job;
            Completion = completion;
        }

        public HttpExchange? Exchange { get; }
        public Job Job { get; }
        public Action<bool, JsonNode?, string?>? Completion { get; }
        public CancellationTokenSource? Timer { get; set; }
    }
}
