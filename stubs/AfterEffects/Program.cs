// Stands in for After Effects running with the ObraRa panel loaded. Its process is named
// "After Effects" (AfterEffectsService.IsRunning looks for that name off Windows), and its panel
// writes the {port, token} bridge file and answers /health and /call on 127.0.0.1 from the comps
// this program holds. Usage: "After Effects" [project path]; without one the project is unsaved.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;

var projectPath = args.FirstOrDefault();
var comps = new List<Comp>();
Comp? active = null;

using var stop = new CancellationTokenSource();
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

Console.WriteLine($"After Effects stand-in, project: {projectPath ?? "unsaved"}");
// As in After Effects, the panel runs only if it was installed before the start (start.sh opens
// this program once it is).
if (AfterEffectsService.LocalStatus().InstalledVersion is not { } version)
{
    Console.WriteLine($"No ObraRa panel in {AfterEffectsService.UserFolder}: install it from the app first.");
    return 1;
}

var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
AppPaths.EnsureSupport();
File.WriteAllText(AppPaths.AfterEffectsBridgeFile, new JsonObject { ["port"] = port, ["token"] = token }.ToJsonString(Json.Pretty));
Console.WriteLine($"Panel {version} listening on 127.0.0.1:{port}; bridge file {AppPaths.AfterEffectsBridgeFile}");
stop.Token.Register(listener.Stop);
try
{
    // One request at a time, as After Effects runs one script at a time.
    while (!stop.IsCancellationRequested) Serve(await listener.GetContextAsync());
}
catch (Exception) when (stop.IsCancellationRequested) { }
finally
{
    File.Delete(AppPaths.AfterEffectsBridgeFile);
    Console.WriteLine("After Effects stand-in stopped; bridge file removed.");
}
return 0;

void Serve(HttpListenerContext context)
{
    var request = context.Request;
    var path = request.Url?.AbsolutePath;
    var status = 200;
    JsonObject answer;
    if (request.Headers["X-ObraRa-Token"] != token) (status, answer) = (401, Failure("The token does not match."));
    else if (path == "/health") answer = new() { ["ok"] = true, ["version"] = version };
    else if (request.HttpMethod == "POST" && path == "/call")
    {
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        var call = Json.ParseObject(body.ToArray());
        var tool = Json.Str(call, "tool");
        var input = Json.Obj(call, "args") ?? [];
        Console.WriteLine($"call {tool} {input.ToJsonString(Json.Compact)}");
        // A failing tool answers ok:false with its message, as the panel reports a script error.
        try { answer = new() { ["ok"] = true, ["data"] = Run(tool, input) }; }
        catch (Exception e) { answer = Failure(e.Message); }
    }
    else (status, answer) = (404, Failure($"No route {request.HttpMethod} {path}."));
    var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Json.Compact));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

JsonObject Run(string? tool, JsonObject input) => tool switch
{
    "get_status" => Status(),
    "create_comp" => CreateComp(input),
    "build_scene" => BuildScene(input),
    _ => throw new InvalidOperationException($"The panel has no tool “{tool}”."),
};

JsonObject Status()
{
    var status = new JsonObject { ["obrara"] = version, ["project"] = new JsonObject { ["path"] = projectPath } };
    if (active is not null) status["active_comp"] = active.ToJson();
    return status;
}

JsonObject CreateComp(JsonObject input)
{
    var width = (int)(Json.Num(input, "width") ?? 0);
    var height = (int)(Json.Num(input, "height") ?? 0);
    if (width < 1 || height < 1) throw new InvalidOperationException("A comp needs a width and a height.");
    active = new Comp(Json.Str(input, "name") ?? "Comp", width, height,
        Json.Num(input, "fps") ?? 30, Json.Num(input, "duration") ?? 10, Json.Str(input, "background"));
    comps.Add(active);
    return new() { ["name"] = active.Name };
}

JsonObject BuildScene(JsonObject input)
{
    var file = Json.Str(input, "path") ?? throw new InvalidOperationException("No scene file was given.");
    var scene = Json.ReadObject(file) ?? throw new InvalidOperationException($"The scene file {file} cannot be read.");
    var folder = Path.GetDirectoryName(file) ?? "";
    var comp = Json.Str(input, "mode") == "active" ? active : null;
    if (comp is null)
    {
        // "last" takes the frame rate and length of the comp made before, as After Effects remembers them.
        var last = Json.Str(input, "comp_settings") == "last" ? comps.LastOrDefault() : null;
        comp = new Comp(Json.Str(scene, "name") ?? "Frame",
            (int)(Json.Num(scene, "width") ?? 1920), (int)(Json.Num(scene, "height") ?? 1080),
            last?.Fps ?? 30, last?.Duration ?? 10, Json.Str(scene, "background"));
        comps.Add(comp);
        active = comp;
    }

    var layers = new JsonArray();
    var notes = new JsonArray();
    void Add(string name, string type, string? image)
    {
        comp.Layers.Add(name);
        layers.Add(new JsonObject { ["index"] = comp.Layers.Count, ["name"] = name, ["type"] = type, ["file"] = image });
    }
    // An element that named an image ImportService could not save arrives with a null file.
    string? Footage(string? image, bool wanted, string name)
    {
        if (wanted && (image is null || !File.Exists(Path.Combine(folder, image))))
            notes.Add($"The image of “{name}” is missing, so its layer is empty.");
        return image;
    }

    if (Json.Bool(input, "background_layer") == true && (scene["background"] is not null || scene["background_image"] is not null))
    {
        var image = Json.Str(scene, "background_image");
        Add("Background", image is null ? "solid" : "image", Footage(image, image is not null, "Background"));
    }
    foreach (var element in Json.Arr(scene, "elements")?.OfType<JsonObject>() ?? [])
    {
        var name = Json.Str(element, "name") ?? $"Layer {comp.Layers.Count + 1}";
        Add(name, Json.Str(element, "type") ?? "shape", Footage(Json.Str(element, "file"), element.ContainsKey("file"), name));
    }
    Console.WriteLine($"Comp “{comp.Name}” now has {comp.Layers.Count} layers.");
    return new() { ["comp"] = new JsonObject { ["name"] = comp.Name }, ["layers"] = layers, ["notes"] = notes };
}

static JsonObject Failure(string message) => new() { ["ok"] = false, ["error"] = message };

sealed record Comp(string Name, int Width, int Height, double Fps, double Duration, string? Background)
{
    public List<string> Layers { get; } = [];

    public JsonObject ToJson() => new()
    {
        ["name"] = Name, ["width"] = Width, ["height"] = Height, ["fps"] = Fps, ["duration"] = Duration,
        ["background"] = Background, ["layers"] = Layers.Count,
    };
}
