using System.Runtime.CompilerServices;

namespace LanLink.Tests;

/// <summary>
/// Before any test runs: points ApplicationData (XDG_CONFIG_HOME on Linux) at a temp folder and puts the
/// netsh stand-in (stubs/bin) first on PATH.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "lanlink-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Log.Init();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "bin", "netsh"))) dir = dir.Parent;
        if (dir != null)
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}
