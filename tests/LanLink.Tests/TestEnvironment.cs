using System.Runtime.CompilerServices;

namespace LanLink.Tests;

/// <summary>Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temp folder before any test runs.</summary>
internal static class TestEnvironment
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "lanlink-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Log.Init();
    }
}
