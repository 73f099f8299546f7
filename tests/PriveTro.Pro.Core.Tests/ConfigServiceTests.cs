/*
 * Checks three things: that ConfigService writes config.json and reads it back unchanged, that it
 * migrates and repairs an older layout while loading, and that it falls back to defaults without
 * overwriting a file that is not valid JSON. Each test creates a new ConfigService to load
 * whatever an earlier instance saved or the test wrote straight to the file.
 */
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

/// <summary>config.json has one fixed path, so every test that loads or saves it runs in this collection.</summary>
[Collection("config.json")]
public class ConfigServiceTests
{
    private static string ConfigFile => Path.Combine(AppPaths.DataDir, "config.json");

    [Fact]
    public void SavedConfigLoadsBackUnchanged()
    {
        var service = new ConfigService();
        var cfg = service.Config;
        cfg.ComPort = "COM7";
        cfg.CurrentProfileIndex = 1;
        cfg.InputProfiles[1].Name = "Wheel";
        cfg.InputProfiles[1].SteeringAxis = new AxisConfig { DeviceGuid = "wheel-guid", AxisName = "X", Min = 100, Max = 60000, Invert = true };
        cfg.InputProfiles[1].RealFfbGain = 2.5;
        cfg.BuggyProfiles[1].Notes = "rear diff locked";
        cfg.UsageDailyMinutes["2026-01-02"] = 42.5;
        service.Save();

        var loaded = new ConfigService().Config;

        // The file sits under TestDataFolder.Root, so the save above lands in the test folder.
        Assert.StartsWith(TestDataFolder.Root, ConfigFile);
        Assert.Equal("COM7", loaded.ComPort);
        Assert.Equal(1, loaded.CurrentProfileIndex);
        Assert.Equal(cfg.InputProfiles.Count, loaded.InputProfiles.Count);
        Assert.Equal("Wheel", loaded.CurrentInputProfile.Name);
        // SteeringAxis on the config is read through the current input profile, here index 1,
        // where the test set it.
        Assert.Equal("wheel-guid", loaded.SteeringAxis.DeviceGuid);
        Assert.Equal(60000, loaded.SteeringAxis.Max);
        Assert.True(loaded.SteeringAxis.Invert);
        Assert.Equal(2.5, loaded.CurrentInputProfile.RealFfbGain);
        Assert.Equal("rear diff locked", loaded.CurrentBuggyProfile.Notes);
        Assert.Equal(42.5, loaded.UsageDailyMinutes["2026-01-02"]);
    }

    [Fact]
    public void LegacyConfigIsMigratedAndRepaired()
    {
        // An old config: mixing strategy at root, axes held by the buggy profiles, a stale input
        // profile, a short auxiliary list, unnamed entries and an index past the end.
        File.WriteAllText(ConfigFile, """
            {
              "EngineMixingStrategy": "Blend",
              "CurrentProfileIndex": 5,
              "BuggyProfiles": [
                { "Name": "Crawler", "SteeringAxis": { "DeviceGuid": "g1", "AxisName": "X" }, "AuxiliaryAxes": [ { "Name": "" } ] },
                { "Name": "" }
              ],
              "InputProfiles": [ { "Name": "stale" } ]
            }
            """);

        var cfg = new ConfigService().Config;

        // Index 5 points past both profiles, so it is reset to 0.
        Assert.Equal(0, cfg.CurrentProfileIndex);
        // The stale input profile is replaced by one per buggy profile. Two buggy profiles give
        // two input profiles, and the first takes the Crawler's name and steering axis.
        Assert.Equal(2, cfg.InputProfiles.Count);
        Assert.Equal("Crawler", cfg.InputProfiles[0].Name);
        Assert.Equal("g1", cfg.InputProfiles[0].SteeringAxis.DeviceGuid);
        // The one-entry auxiliary list is padded to six entries. An empty name becomes its 1-based
        // default, as the unnamed profiles below do.
        Assert.Equal(6, cfg.InputProfiles[0].AuxiliaryAxes.Length);
        Assert.Equal("Auxiliary 1", cfg.InputProfiles[0].AuxiliaryAxes[0].Name);
        Assert.Equal("Input Profile 2", cfg.InputProfiles[1].Name);
        Assert.Equal("Buggy Profile 2", cfg.BuggyProfiles[1].Name);
    }

    [Fact]
    public void UnreadableConfigFallsBackToDefaultsAndIsLeftOnDisk()
    {
        File.WriteAllText(ConfigFile, "{ this is not json");

        var cfg = new ConfigService().Config;

        Assert.Equal(new AppConfig().ComPort, cfg.ComPort);
        // The defaults hold three input profiles, unlike the two that the migration built.
        Assert.Equal(3, cfg.InputProfiles.Count);
        Assert.Equal("{ this is not json", File.ReadAllText(ConfigFile));
    }
}
