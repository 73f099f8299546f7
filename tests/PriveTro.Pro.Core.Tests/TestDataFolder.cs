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
        // Windows resolves ApplicationData without %APPDATA%, so the move above may not take:
        // refuse to run rather than let the tests touch the user's own data.
        string dataDir = Path.GetFullPath(PriveTro.Pro.Core.Services.AppPaths.DataDir);
        if (!dataDir.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The data folder {dataDir} is not under the test root {Root}; refusing to run the tests against the user's own data.");
    }
}
