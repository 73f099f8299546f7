using System.Runtime.CompilerServices;

namespace PriveTro.Pro.Core.Tests;

/// <summary>
/// Points the per-user data folder (AppPaths.DataDir, under ApplicationData) at a fresh temporary
/// folder before any test runs, so no test reads or writes the user's own data.
/// </summary>
internal static class TestDataFolder
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "privetro-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("APPDATA", Root);
    }
}
