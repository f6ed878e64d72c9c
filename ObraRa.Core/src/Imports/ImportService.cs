/*
 * Tracks pushes of Figma frames into After Effects as a short in-memory list of jobs, and carries
 * each job from writing files to disk through building compositions. A push either arrives whole
 * through Submit, or in two steps through Begin followed by Attach or Fail. Start works out the
 * options and mode, then chains Process onto one shared task, so pushes run one at a time in
 * arrival order. Process waits for After Effects, writes the scenes with WriteScenes, asks the
 * panel to build each scene file and records the results. All job state lives in Record objects
 * guarded by one lock, and Insert and Change raise Changed with fresh summaries after that lock is
 * released.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ObraRa.Core.AfterEffects;

namespace ObraRa.Core.Imports;

public sealed class ImportService
{
    readonly IAfterEffectsLink afterEffects;
    /// <summary>
    /// Guards records, settings and tail, and every mutation of a Record, since Process runs on
    /// thread-pool threads while callers read status.
    /// </summary>
    readonly object sync = new();
    /// <summary>
    /// Newest first, capped at 30 by Insert, so an id can stop resolving once 30 newer pushes have
    /// arrived.
    /// </summary>
    readonly List<Record> records = [];
    ImportSettings settings = ImportSettings.Load();
    /// <summary>
    /// The last queued Process; each new push is chained after it.
    /// </summary>
    Task tail = Task.CompletedTask;

    public ImportService(IAfterEffectsLink? afterEffects = null) =>
        this.afterEffects = afterEffects ?? new AfterEffectsLink();

    public static string LibraryRoot => Path.Combine(AppPaths.Documents, "ObraRa", "Figma Imports");

    /// Used only when Windows refuses to write into the first choice of folder.
    public static string FallbackRoot => Path.Combine(AppPaths.Support, "Figma Imports");
    public event Action<IReadOnlyList<ImportSummary>>? Changed;

    /// <summary>
    /// Returns the current instance, so a later UpdateSettings or ReplaceSettings swaps in a new
    /// one rather than changing what a caller already holds.
    /// </summary>
    public ImportSettings Settings { get { lock (sync) return settings; } }

    public ImportSettings UpdateSettings(JsonObject changes)
    {
        ImportSettings next;
        // The merge, the swap and the save happen under the lock, so simultaneous updates do not
        // lose changes and the newest settings are the ones written last.
        lock (sync) { settings = settings.Merged(changes); next = settings; next.Save(); }
        return next;
    }

    public void ReplaceSettings(ImportSettings value)
    {
        lock (sync) { settings = value; value.Save(); }
    }

    /// A push from Figma, in two parts: the job appears first and the payload follows once it has been read.
    public string Begin(string origin, JsonObject? options = null)
    {
        // Options are deep-cloned so later edits by the caller cannot reach the job; a missing
        // object becomes an empty one, which Start can merge without a null check.
        var record = new Record(origin, ImportState.Collecting)
        {
            Options = (JsonObject?)options?.DeepClone() ?? [],
            Message = "Reading the selection in Figma…",
        };
        Insert(record);
        return record.Id;
    }

    /// A push that arrives whole starts at once.
    public string Submit(JsonObject payload, string origin)
    {
        var record = new Record(origin, ImportState.Queued);
        Insert(record);
        Start(record, payload);
        return record.Id;
    }

    public void Attach(string id, JsonObject payload)
    {
        // Unknown ids are ignored, including jobs already dropped past the cap of 30.
        if (Find(id) is not { } record) return;
        Change(record, r => r.State = ImportState.Queued);
        Start(record, payload);
    }

    public void Fail(string id, string message)
    {
        if (Find(id) is not { } record) return;
        Change(record, r =>
        {
            r.State = ImportState.Failed;
            r.Message = message;
        });
    }

    public JsonObject? Status(string id)
    {
        // Returns null for an unknown id rather than throwing.
        lock (sync) return records.FirstOrDefault(r => r.Id == id) is { } record ? Describe(record) : null;
    }

    public JsonArray Recent()
    {
        lock (sync) return new JsonArray(records.Select(Describe).Cast<JsonNode?>().ToArray());
    }

    public IReadOnlyList<ImportSummary> Summaries()
    {
        lock (sync) return records.Select(r => new ImportSummary(
            r.Id, r.Created, r.Origin, r.FileName, r.Frames.ToList(), r.Mode, r.State, r.Message,
            r.Folders.Count > 0 ? Path.GetDirectoryName(r.Folders[0]) : null)).ToList();
    }

    Record? Find(string id) { lock (sync) return records.FirstOrDefault(r => r.Id == id); }

    /// <summary>
    /// Builds the JSON shape for one job; the creation time is converted from local time to UTC,
    /// and the state is the lowercased enum name.
    /// </summary>
    static JsonObject Describe(Record r) => new()
    {
        ["id"] = r.Id,
        ["created"] = r.Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        ["origin"] = r.Origin,
        ["fileName"] = r.FileName,
        ["page"] = r.Page,
        ["frames"] = r.Frames.Count,
        ["frameNames"] = new JsonArray(r.Frames.Select(f => (JsonNode?)f).ToArray()),
        ["mode"] = r.Mode,
        ["target"] = r.Target,
        ["state"] = r.State.ToString().ToLowerInvariant(),
        ["message"] = r.Message,
        ["built"] = r.Built,
        ["comps"] = new JsonArray(r.Comps.Select(c => (JsonNode?)c).ToArray()),
        ["layers"] = r.Layers,
        ["warnings"] = new JsonArray(r.Warnings.Select(w => (JsonNode?)w).ToArray()),
        ["folders"] = new JsonArray(r.Folders.Select(f => (JsonNode?)f).ToArray()),
    };

    void Insert(Record record)
    {
        lock (sync)
        {
            records.Insert(0, record);
            // Trims to the 30 newest jobs; a job trimmed here while still running keeps running,
            // but Find and Status no longer see it.
            if (records.Count > 30) records.RemoveRange(30, records.Count - 30);
        }
        Publish();
    }

    void Change(Record record, Action<Record> update)
    {
        // Publish runs after the lock is released, so handlers of Changed run outside it;
        // Summaries takes the lock again on its own.
        lock (sync) update(record);
        Publish();
    }

    void Publish() => Changed?.Invoke(Summaries());

    void Start(Record record, JsonObject payload)
    {
        // Scenes are deep-cloned and entries that are not objects are dropped, so a missing or
        // malformed "scenes" yields an empty list and Process fails with "Nothing arrived".
        var scenes = Json.Arr(payload, "scenes")?.OfType<JsonObject>().Select(s => (JsonObject)s.DeepClone()).ToList() ?? [];
        // Settings layer up as service settings, then the options given to Begin, then the
        // payload's own "options".
        var current = Settings.Merged(record.Options);
        var mode = Json.Str(record.Options, "mode");
        if (Json.Obj(payload, "options") is { } overrides)
        {
            current = current.Merged(overrides);
            mode = Json.Str(overrides, "mode") ?? mode;
        }
        // The mode chosen last wins: a top-level "mode" beats the payload's options, which beat
        // Begin's options. For example, "raster" from Begin, "new" in payload options and no
        // top-level mode gives "new"; any value other than send, raster or new falls back to
        // "send".
        mode = Json.Str(payload, "mode") ?? mode;
        var action = mode is "send" or "raster" or "new" ? mode : "send";

        bool busy;
        // Collecting jobs do not count as busy, because only jobs that have reached Start are in
        // the chain.
        lock (sync) busy = records.Any(r => !ReferenceEquals(r, record) && Busy.Contains(r.State));
        Change(record, r =>
        {
            r.FileName = Json.Str(payload, "fileName") ?? "Figma";
            r.Page = Json.Str(payload, "page") ?? "";
            r.Frames = scenes.Select(s => Json.Str(Json.Obj(s, "scene"), "name")).OfType<string>().ToList();
            r.Mode = action;
            if (busy) r.Message = "Waiting for the previous push to finish.";
        });

        // Chained, so a second push waits for the first instead of saving while After Effects still builds.
        lock (sync) tail = tail.ContinueWith(_ => Process(record, scenes, current, action), TaskScheduler.Default).Unwrap();
    }

    async Task Process(Record record, List<JsonObject> scenes, ImportSettings current, string action)
    {
        try
        {
            if (scenes.Count == 0) throw new ImportException("Nothing arrived from Figma.");

            var status = Json.Obj(await WaitForAfterEffects(record).ConfigureAwait(false), "project");
            var projectPath = Json.Str(status, "path");
            var saved = !string.IsNullOrEmpty(projectPath);
            // A saved project puts assets in "ObraRa Assets" beside the project file; an unsaved
            // project, or one whose path has no directory, uses LibraryRoot.
            var root = saved ? Path.Combine(Path.GetDirectoryName(projectPath!) ?? LibraryRoot, "ObraRa Assets") : LibraryRoot;

            Change(record, r => { r.State = ImportState.Saving; r.Message = null; });

            var (files, fallback) = WriteScenes(scenes, root, record.FileName, FallbackRoot);
            Change(record, r =>
            {
                if (fallback) r.Warnings.Add($"Windows blocked writing to {root}, so the files went to the ObraRa app folder instead.");
                else if (!saved) r.Warnings.Add("The After Effects project is not saved yet, so the files went to Documents/ObraRa.");
                // Each scene file lives directly in its frame folder, so these are the frame
                // folders.
                r.Folders.AddRange(files.Select(Path.GetDirectoryName)!);
            });

            // After Effects is queried a second time because it may have closed or changed its
            // open comp while the files were being written.
            var state = await WaitForAfterEffects(record).ConfigureAwait(false);
            // A missing "obrara" field becomes an empty string and is compared as a version, so
            // a panel that reports no version is treated like an old panel and fails here.
            if (Versions.Compare(Json.Str(state, "obrara") ?? "", "1.4.0") < 0)
                throw new ImportException("Pushing from Figma needs ObraRa panel 1.4 or newer. Update the panel in the ObraRa app.");

            var openComp = Json.Obj(state, "active_comp");
            // Builds into the open comp unless the push asked for "new" or no comp is open.
            var mode = action != "new" && openComp is not null ? "active" : "new";
            Change(record, r =>
            {
                r.Target = mode == "active" ? Json.Str(openComp, "name") : null;
                r.State = ImportState.Building;
                r.Message = null;
            });

            foreach (var file in files)
            {
                var request = new JsonObject
                {
                    ["path"] = file,
                    ["mode"] = mode,
                    ["comp_settings"] = "last",
                    ["nest"] = action == "raster" ? "flat" : current.Layers,
                    ["organize"] = true,
                    ["folder"] = new JsonArray(record.FileName),
                    ["background_layer"] = true,
                };
                var result = await afterEffects.Call("build_scene", request).ConfigureAwait(false);
                var comp = Json.Str(Json.Obj(result, "comp"), "name");
                var layers = Json.Arr(result, "layers")?.Count ?? 0;
                // Non-string notes are skipped rather than failing the build.
                var notes = Json.Arr(result, "notes")?.Select(n => (n as JsonValue)?.TryGetValue(out string? s) == true ? s : null).OfType<string>().ToList() ?? [];
                Change(record, r =>
                {
                    r.Built++;
                    // In active mode each built comp name replaces Target; otherwise new comp
                    // names collect in Comps, which DoneMessage counts.
                    if (comp is not null) { if (mode == "active") r.Target = comp; else r.Comps.Add(comp); }
                    r.Layers += layers;
                    r.Warnings.AddRange(notes);
                });
            }

            // Only pushes whose origin is "Figma" bring After Effects forward; the hook does
            // nothing until the host assigns it.
            if (record.Origin == "Figma") AfterEffectsToFront();

            Change(record, r => { r.State = ImportState.Done; r.Message = DoneMessage(r); });
            var success = new JsonObject { ["result"] = "done" };
            if (fallback) success["fallback"] = true;
            Telemetry.Send("figma_import", success);
        }
        catch (Exception e)
        {
            Change(record, r =>
            {
                r.State = ImportState.Failed;
                // Messages from the import's own exception types are shown as they are; anything
                // else gets a generic prefix.
                r.Message = e is ImportException or ImportWriteException or AfterEffectsException ? e.Message : $"The import failed: {e.Message}";
            });
            Telemetry.Send("figma_import_failed", new JsonObject { ["reason"] = FailureReason(e) });
        }
    }

    /// <summary>
    /// The first matching arm wins, so the order of these arms decides the reason for exception
    /// types that match more than one.
    /// </summary>
    public static string FailureReason(Exception e) => e switch
    {
        ImportWriteException => "write_blocked",
        AfterEffectsException => "after_effects",
        ImportException => "import",
        IOException or UnauthorizedAccessException => "file",
        _ => "other",
    };

    /// Writes into root first; when Windows refuses that, into fallbackRoot.
    public static (List<string> Files, bool Fallback) WriteScenes(IReadOnlyList<JsonObject> scenes, string root, string fileName, string fallbackRoot)
    {
        // Only IO and access errors trigger the fallback; other exceptions propagate unchanged.
        try { return (WriteAll(scenes, root, fileName), false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var message = $"Windows blocked ObraRa from saving the Figma files in {root}. Allow ObraRa in Windows Security (Ransomware protection), or save your After Effects project in another folder. Then send the frames again.";
            // When root already is the fallback, compared as full paths ignoring case, a second
            // attempt would hit the same folder, so it fails at once.
            if (string.Equals(Path.GetFullPath(root), Path.GetFullPath(fallbackRoot), StringComparison.OrdinalIgnoreCase))
                throw new ImportWriteException(message);
            try { return (WriteAll(scenes, fallbackRoot, fileName), true); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
            { throw new ImportWriteException(message); }
        }
    }

    static List<string> WriteAll(IReadOnlyList<JsonObject> scenes, string root, string fileName)
    {
        // Every scene of one push goes under a folder named after the sanitized Figma file name.
        var folderBase = Path.Combine(root, Safe(fileName));
        // Frames of one push that share a name (Figma's default names often do) each get a folder.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The taken set lives only for this call, so names are made unique within a push, not
        // across pushes.
        return scenes.Select(entry => WriteScene(entry, folderBase, taken)).ToList();
    }

    static string DoneMessage(Record r)
    {
        var layers = r.Layers == 1 ? "1 layer" : $"{r.Layers} layers";
        // For example, 3 layers added to an open comp "Intro" with no new comps gives "Added 3
        // layers to “Intro”."; two new comps with 1 layer gives "Built 2 comps with 1 layer.".
        var body = r.Target is not null && r.Comps.Count == 0 ? $"Added {layers} to “{r.Target}”."
            : r.Comps.Count == 1 ? $"Built “{r.Comps[0]}” with {layers}."
            : $"Built {r.Comps.Count} comps with {layers}.";
        if (r.Warnings.Count > 0) body += r.Warnings.Count == 1 ? " 1 note." : $" {r.Warnings.Count} notes.";
        return body;
    }

    async Task<JsonObject> WaitForAfterEffects(Record record)
    {
        // Polls every 2 seconds for up to 15 minutes; exceptions from Health, and any but
        // AfterEffectsException from the status call, propagate to Process.
        var deadline = DateTimeOffset.Now + TimeSpan.FromMinutes(15);
        var announced = false;
        while (DateTimeOffset.Now < deadline)
        {
            var health = await afterEffects.Health().ConfigureAwait(false);
            if (health.Online)
            {
                try { return await afterEffects.Call("get_status", [], TimeSpan.FromSeconds(30)).ConfigureAwait(false); }
                catch (AfterEffectsException e) { Change(record, r => { r.State = ImportState.Waiting; r.Message = e.Message; }); }
            }
            else if (!announced)
            {
                announced = true;
                Change(record, r => { r.State = ImportState.Waiting; r.Message = "Waiting for After Effects. Open it with the ObraRa panel installed."; });
            }
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        throw new ImportException("After Effects did not open within 15 minutes. Send the frames again when it is running.");
    }

    /// <summary>
    /// Turns a name into one folder or file name: invalid characters become dashes, runs of dashes
    /// and whitespace collapse, trailing dots go, and empty results become "Figma". For example,
    /// "Hero  //  v2." becomes "Hero  --  v2.", then "Hero - v2.", then "Hero - v2".
    /// </summary>
    public static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(@"/\:*?""<>|").ToHashSet();
        var stripped = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        stripped = Regex.Replace(stripped, "-{2,}", "-");
        stripped = Regex.Replace(stripped, @"\s+", " ").Trim().TrimEnd('.');
        if (stripped.Length == 0) stripped = "Figma";
        // The 80-character cut comes after trimming, so a cut name can still end in a space or
        // dot.
        return stripped.Length <= 80 ? stripped : stripped[..80];
    }

    public static string WriteScene(JsonObject entry, string folderBase, ISet<string>? taken = null)
    {
        var scene = entry["scene"] as JsonObject ?? throw new ImportException("A frame arrived without scene data.");
        // The scene is cloned because its file references are rewritten below and the caller's
        // object must stay unchanged.
        scene = (JsonObject)scene.DeepClone();
        var files = Json.Arr(entry, "files")?.OfType<JsonObject>().ToList() ?? [];
        var frame = Safe(Json.Str(scene, "name") ?? "Frame");
        // A name already taken by this push gets a number: "Frame 1", then "Frame 1 2".
        var unique = frame;
        // With a null taken set, the comparison is false at once and the name is used as is.
        for (var n = 2; taken?.Add(unique) == false; n++) unique = $"{frame} {n}";
        var folder = Path.Combine(folderBase, unique);
        var assets = Path.Combine(folder, "assets");
        Directory.CreateDirectory(assets);

        var names = new Dictionary<string, string>();
        foreach (var file in files)
        {
            var key = Json.Str(file, "key") ?? Json.Str(file, "name");
            var data = Json.Str(file, "__file");
            // Files without a key or data, or with data that is not valid base64, are skipped;
            // references to them become null below.
            if (key is null || data is null) continue;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); }
            catch (FormatException) { continue; }
            var ext = Safe((Json.Str(file, "ext") ?? "png").ToLowerInvariant());
            if (key == "preview")
            {
                File.WriteAllBytes(Path.Combine(folder, "preview.png"), bytes);
                names[key] = "preview.png";
            }
            else
            {
                // Asset names come from the first 12 hex characters of the SHA-1 of the bytes, so
                // identical images in one frame folder share a file and are written only once.
                var name = Convert.ToHexStringLower(SHA1.HashData(bytes))[..12] + "." + ext;
                var target = Path.Combine(assets, name);
                if (!File.Exists(target)) File.WriteAllBytes(target, bytes);
                names[key] = "assets/" + name;
            }
        }

        if (scene["elements"] is JsonArray elements)
            foreach (var element in elements.OfType<JsonObject>())
                if (Json.Str(element, "file") is { } key) element["file"] = names.TryGetValue(key, out var n) ? n : null;
        if (Json.Str(scene, "background_image") is { } bgKey)
            scene["background_image"] = names.TryGetValue(bgKey, out var bg) ? bg : null;
        scene["preview"] = names.TryGetValue("preview", out var p) ? p : null;

        // A scalar "selection" field gets its own file name; a frame with no elements and no files
        // is marked empty; everything else is scene.json.
        var sceneFile = scene["selection"] is JsonValue ? "scene-selection.json"
            : (Json.Arr(scene, "elements")?.Count ?? 0) == 0 && files.Count == 0 ? "scene-empty.json"
            : "scene.json";
        var sceneJson = Path.Combine(folder, sceneFile);
        File.WriteAllText(sceneJson, scene.ToJsonString(Json.Pretty));
        return sceneJson;
    }

    /// <summary>
    /// A settable static hook shared by all instances; the host assigns the code that brings After
    /// Effects forward.
    /// </summary>
    public static Action AfterEffectsToFront { get; set; } = () => { };

    /// <summary>
    /// The states of a job that has reached Start but not finished; Collecting, Done and Failed are
    /// not in it.
    /// </summary>
    static readonly HashSet<ImportState> Busy = [ImportState.Queued, ImportState.Saving, ImportState.Waiting, ImportState.Building];

    /// <summary>
    /// Mutable job state; fields changed after Insert are changed inside Change, under the service
    /// lock.
    /// </summary>
    sealed class Record(string origin, ImportState state)
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public DateTimeOffset Created { get; } = DateTimeOffset.Now;
        public string Origin { get; } = origin;
        public string FileName { get; set; } = "";
        public string Page { get; set; } = "";
        public List<string> Frames { get; set; } = [];
        public string Mode { get; set; } = "send";
        public string? Target { get; set; }
        public JsonObject Options { get; set; } = [];
        public ImportState State { get; set; } = state;
        public string? Message { get; set; }
        public int Built { get; set; }
        public List<string> Folders { get; } = [];
        public List<string> Comps { get; } = [];
        public int Layers { get; set; }
        public List<string> Warnings { get; } = [];
    }
}
