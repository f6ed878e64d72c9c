/*
 * Tests the import service with FakeAfterEffects in place of the panel link. Submit takes a Figma
 * push of scenes and base64 files and returns an id; Finished polls Summaries until that import is
 * Done or Failed. The fake answers get_status with its version and project path, records each
 * build_scene's arguments, and throws for any other tool. That lets the tests check where scene
 * files were written and whether a build happened at all.
 */
using System.Text.Json.Nodes;
using ObraRa.Core;
using ObraRa.Core.AfterEffects;
using ObraRa.Core.Imports;

namespace ObraRa.Tests;

/// <summary>An online After Effects panel of the given version with its project saved at the given path.</summary>
internal sealed class FakeAfterEffects(string version, string? project) : IAfterEffectsLink
{
    public List<JsonObject> Builds { get; } = [];

    public Task<PanelHealth> Health() => Task.FromResult(new PanelHealth(true, version));

    public Task<JsonObject> Call(string tool, JsonObject args, TimeSpan? timeout = null) => tool switch
    {
        "get_status" => Task.FromResult(new JsonObject
        {
            ["obrara"] = version,
            ["project"] = new JsonObject { ["path"] = project },
        }),
        "build_scene" => Task.FromResult(Build(args)),
        _ => throw new AfterEffectsException($"No tool {tool}."),
    };

    private JsonObject Build(JsonObject args)
    {
        // Locked because the import runs apart from the test thread that reads the list.
        lock (Builds) Builds.Add(args);
        // Two empty layers are why the summary reads "2 layers".
        return new() { ["comp"] = new JsonObject { ["name"] = "Hero" }, ["layers"] = new JsonArray(new JsonObject(), new JsonObject()) };
    }
}

public class ImportServiceTests
{
    /// <summary>
    /// Sent as base64 in the push and compared byte for byte after saving.
    /// </summary>
    private static readonly byte[] Image = [137, 80, 78, 71, 1, 2, 3];
    private static readonly string Project = Path.Combine(TestHome.Root, "Projects", "Spot.aep");

    private static JsonObject Push() => new()
    {
        ["fileName"] = "Landing",
        ["scenes"] = new JsonArray(new JsonObject
        {
            ["scene"] = new JsonObject { ["name"] = "Hero", ["elements"] = new JsonArray(new JsonObject { ["file"] = "img" }) },
            ["files"] = new JsonArray(new JsonObject { ["key"] = "img", ["__file"] = Convert.ToBase64String(Image), ["ext"] = "png" }),
        }),
    };

    private static async Task<ImportSummary> Finished(ImportService imports, string id)
    {
        // Up to 200 checks 25 ms apart, about five seconds, before giving up.
        for (var i = 0; i < 200; i++, await Task.Delay(25))
            if (imports.Summaries().Single(s => s.Id == id) is { State: ImportState.Done or ImportState.Failed } done) return done;
        throw new TimeoutException("The import did not finish.");
    }

    [Fact]
    public async Task PushIsSavedBesideTheProjectAndBuilt()
    {
        var panel = new FakeAfterEffects("1.4.0", Project);
        var imports = new ImportService(panel);

        var done = await Finished(imports, imports.Submit(Push(), "Figma"));

        Assert.Equal(ImportState.Done, done.State);
        Assert.Equal("Built “Hero” with 2 layers.", done.Message);
        // Saved beside the project under ObraRa Assets, then the push's file name, then the frame
        // name.
        var scene = Path.Combine(TestHome.Root, "Projects", "ObraRa Assets", "Landing", "Hero", "scene.json");
        Assert.Equal(scene, Json.Str(Assert.Single(panel.Builds), "path"));
        var asset = Json.Str(Json.ReadObject(scene)!["elements"]![0]!.AsObject(), "file")!;
        // The element's file key is rewritten to a relative path under assets/.
        Assert.StartsWith("assets/", asset);
        Assert.Equal(Image, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(scene)!, asset)));
    }

    [Fact]
    public async Task FramesOfOneNameKeepAFolderEach()
    {
        var panel = new FakeAfterEffects("1.4.0", Project);
        var imports = new ImportService(panel);
        var push = Push();
        var scenes = Json.Arr(push, "scenes")!;
        // A second frame, also named Hero.
        scenes.Add(scenes[0]!.DeepClone());

        var done = await Finished(imports, imports.Submit(push, "Figma"));

        Assert.Equal(ImportState.Done, done.State);
        var built = panel.Builds.Select(b => Json.Str(b, "path")!).ToList();
        // Two distinct paths show that each frame got its own folder.
        Assert.Equal(2, built.Distinct().Count());
        Assert.All(built, path => Assert.True(File.Exists(path)));
    }

    [Fact]
    public async Task OldPanelFailsTheImportWithoutBuilding()
    {
        // Just below the 1.4 minimum named in the failure message.
        var panel = new FakeAfterEffects("1.3.9", Project);
        var imports = new ImportService(panel);

        var failed = await Finished(imports, imports.Submit(Push(), "Figma"));

        Assert.Equal(ImportState.Failed, failed.State);
        Assert.StartsWith("Pushing from Figma needs ObraRa panel 1.4 or newer.", failed.Message);
        Assert.Empty(panel.Builds);
    }
}
