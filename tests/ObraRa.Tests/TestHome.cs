using System.Runtime.CompilerServices;

// The tests share the process-wide folders below, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObraRa.Tests;

/// <summary>Points every folder the app reads or writes at a temporary home, never the user's own.</summary>
public static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "obrara-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("USERPROFILE", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("OBRARA_RUNTIME_DIR", Path.Combine(Root, "runtime"));
        // Nothing listens here, so no test reaches the real web service.
        Environment.SetEnvironmentVariable("OBRARA_SERVICE_URL", "http://127.0.0.1:9/");
    }
}
