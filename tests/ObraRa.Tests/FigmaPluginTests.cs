/*
 * Checks that installing the Figma plugin copies the folder named in bundle.json into the app's
 * support area, subfolders included, and records the bundled version. LocalUpdateAvailable turns
 * true once bundle.json names a higher version. The bundled folder is built for the test and
 * removed in finally.
 */
using ObraRa.App.Platform;
using ObraRa.Core;

namespace ObraRa.Tests;

public sealed class FigmaPluginTests
{
    [Fact]
    public void InstallLocallyCopiesTheBundledPluginAndRemembersItsVersion()
    {
        var plugin = Path.Combine(AppPaths.Bundled, "figma");
        Directory.CreateDirectory(Path.Combine(plugin, "ui"));
        File.WriteAllText(Path.Combine(plugin, "manifest.json"), "{}");
        File.WriteAllText(Path.Combine(plugin, "ui", "index.html"), "<p>");
        // Rewrites only bundle.json, so the version changes without touching the plugin files.
        void Bundle(int version) => File.WriteAllText(Path.Combine(AppPaths.Bundled, "bundle.json"),
            $"{{\"figma\": {{\"folder\": \"figma\", \"version\": {version}}}}}");
        try
        {
            Bundle(7);
            Assert.Null(FigmaPlugin.LocalVersion);
            Assert.False(FigmaPlugin.LocalUpdateAvailable);

            var manifest = FigmaPlugin.InstallLocally();

            Assert.Equal(FigmaPlugin.LocalManifest, manifest);
            Assert.StartsWith(AppPaths.Support, manifest);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(manifest)!, "ui", "index.html")));
            Assert.Equal(7, FigmaPlugin.LocalVersion);
            Assert.False(FigmaPlugin.LocalUpdateAvailable);

            // A newer bundle makes the copy out of date.
            Bundle(8);
            Assert.True(FigmaPlugin.LocalUpdateAvailable);
        }
        finally
        {
            Directory.Delete(AppPaths.Bundled, true);
        }
    }
}
