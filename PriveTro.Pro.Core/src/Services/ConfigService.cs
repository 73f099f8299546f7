/*
 * Loads the application configuration from a JSON file, repairs it so the buggy and input profile
 * lists line up, and writes it back only when its serialized form has changed. The constructor
 * calls Load. Load parses the file, runs EnsureDefaultProfiles, resets an out-of-range current
 * profile index and keeps the result as cachedJson. Any read, parse or repair failure falls back
 * to a fresh AppConfig. Save serializes again and compares against that snapshot, so repeated
 * calls with no change never touch the disk.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Resolved once per process and static, so every instance reads and writes the same file.
        /// </summary>
        private static readonly string ConfigPath = AppPaths.ResolveDataFile("config.json");
        /// <summary>
        /// Indented JSON of Config as it was last loaded or saved; Save compares against it
        /// ordinally to decide whether a write is needed.
        /// </summary>
        private string cachedJson;
        /// <summary>
        /// Serializes Save calls on this instance; Load does not take it.
        /// </summary>
        private readonly object configLock = new();

        public AppConfig Config { get; private set; }

        /// <summary>
        /// Config is non-null once construction finishes, because Load assigns it on every branch.
        /// </summary>
        public ConfigService()
        {
            Load();
        }

        public void Load()
        {
            if (File.Exists(ConfigPath))
            {
                try
                {
                    string json = File.ReadAllText(ConfigPath);
                    // Older configs carried the engine mixing strategy at root; it now lives in each
                    // InputProfile. Detect by the root key's presence so we can propagate to profiles (full or default).
                    var hasLegacyRootEngineMixingStrategy = JObject.Parse(json)["EngineMixingStrategy"] != null;
                    Config = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                    // Input profiles are rebuilt from buggy profiles only when the legacy root key
                    // is present.
                    EnsureDefaultProfiles(hasLegacyRootEngineMixingStrategy);
                    // The index is checked against both lists, which EnsureDefaultProfiles has
                    // made equal in length; for example, index 5 with 3 profiles becomes 0.
                    if (Config.CurrentProfileIndex >= Config.BuggyProfiles.Count)
                        Config.CurrentProfileIndex = 0;
                    if (Config.CurrentProfileIndex >= Config.InputProfiles.Count)
                        Config.CurrentProfileIndex = 0;
                    LogService.LogInfo("Configuration loaded: buggy=" + Config.CurrentBuggyProfile.Name + " input=" + Config.CurrentInputProfile.Name);
                    LogService.LogInfo($"Input roles from config: steering={Config.CurrentInputProfile.SteeringAxis.IsValid()} throttle={Config.CurrentInputProfile.ThrottleAxis.IsValid()} brake={Config.CurrentInputProfile.BrakeAxis.IsValid()}");
                    // The snapshot is of the repaired config, so repairs alone do not make the
                    // next Save write to disk.
                    cachedJson = JsonConvert.SerializeObject(Config, Formatting.Indented);
                }
                catch (Exception ex)
                {
                    // Any exception from reading, parsing or repair replaces the whole config with
                    // defaults; the file on disk is untouched until a later Save writes something
                    // different.
                    LogService.LogError("Config load failed: " + ex.Message, ex);
                    Config = new AppConfig();
                    cachedJson = JsonConvert.SerializeObject(Config, Formatting.Indented);
                }
            }
            else
            {
                // With no file, defaults are used and nothing is written until Save sees a change.
                Config = new AppConfig();
                LogService.LogInfo("Created default configuration");
                cachedJson = JsonConvert.SerializeObject(Config, Formatting.Indented);
            }
        }

        /// <summary>
        /// Repairs run in a fixed order. Empty buggy profiles are refilled from defaults, and input
        /// profiles are rebuilt from them when the legacy flag is set or the list is empty. The
        /// shorter list is padded, then missing auxiliary axes, names and calibration are filled.
        /// Last, invalid input axes are replaced from the buggy profile at the same index. Padding
        /// must come before the per-index pairing.
        /// </summary>
        private void EnsureDefaultProfiles(bool legacyEngineMixingStrategyAtRoot)
        {
            if (Config.BuggyProfiles == null || Config.BuggyProfiles.Count == 0)
            {
                // Takes the list from a freshly constructed AppConfig, so a loaded config with no
                // buggy profiles gets the same ones as a new install.
                Config.BuggyProfiles = new AppConfig().BuggyProfiles;
            }

            if (legacyEngineMixingStrategyAtRoot || Config.InputProfiles == null || Config.InputProfiles.Count == 0)
            {
                // Select's index overload passes each buggy profile's position to
                // BuildInputProfile, which uses it for a fallback name.
                Config.InputProfiles = Config.BuggyProfiles.Select(BuildInputProfile).ToList();
                LogService.LogInfo("Input profiles were created from legacy buggy profile config values");
            }

            // Count is read before each Add, so with 3 buggy and 1 input profile this adds "Input
            // Profile 2" and then "Input Profile 3".
            while (Config.InputProfiles.Count < Config.BuggyProfiles.Count)
            {
                Config.InputProfiles.Add(new InputProfile
                {
                    Name = $"Input Profile {Config.InputProfiles.Count + 1}"
                });
            }

            // Mirror of the loop above; after both loops the two lists have the same count.
            while (Config.BuggyProfiles.Count < Config.InputProfiles.Count)
            {
                Config.BuggyProfiles.Add(new BuggyProfile
                {
                    Name = $"Buggy Profile {Config.BuggyProfiles.Count + 1}"
                });
            }

            for (int i = 0; i < Config.InputProfiles.Count; i++)
            {
                var input = Config.InputProfiles[i];
                input.AuxiliaryAxes ??= CreateDefaultAuxiliaryAxes();
                // Arrays of any other length are rebuilt to exactly six entries, keeping the saved
                // ones by position.
                if (Config.InputProfiles[i].AuxiliaryAxes.Length != 6)
                {
                    Config.InputProfiles[i].AuxiliaryAxes = NormalizeAuxiliaryAxes(Config.InputProfiles[i].AuxiliaryAxes);
                }
                if (string.IsNullOrWhiteSpace(Config.InputProfiles[i].Name))
                {
                    Config.InputProfiles[i].Name = $"Input Profile {i + 1}";
                }
            }

            for (int i = 0; i < Config.BuggyProfiles.Count; i++)
            {
                var buggy = Config.BuggyProfiles[i];
                buggy.BuggyCalibration ??= new BuggyCalibrationConfig();
                if (string.IsNullOrWhiteSpace(Config.BuggyProfiles[i].Name))
                {
                    Config.BuggyProfiles[i].Name = $"Buggy Profile {i + 1}";
                }
            }

            // After padding both lists are equal, so every input profile is paired with the buggy
            // profile at its index.
            for (int i = 0; i < Config.InputProfiles.Count && i < Config.BuggyProfiles.Count; i++)
            {
                var input = Config.InputProfiles[i];
                var buggy = Config.BuggyProfiles[i];
                input.SteeringAxis = ChooseInputAxis(input.SteeringAxis, buggy.SteeringAxis);
                input.ThrottleAxis = ChooseInputAxis(input.ThrottleAxis, buggy.ThrottleAxis);
                input.BrakeAxis = ChooseInputAxis(input.BrakeAxis, buggy.BrakeAxis);
            }
        }

        /// <summary>
        /// Returns preferred if it is valid. Otherwise it returns a JSON round-trip copy of a valid
        /// fallback, so the input and buggy profiles never share one AxisConfig instance. Failing
        /// both, it returns preferred, or a blank axis if that is null. For example, an invalid
        /// non-null preferred with an invalid fallback comes back unchanged.
        /// </summary>
        private static AxisConfig ChooseInputAxis(AxisConfig preferred, AxisConfig fallback)
        {
            if (preferred != null && preferred.IsValid())
                return preferred;
            if (fallback != null && fallback.IsValid())
            {
                var copy = JsonConvert.DeserializeObject<AxisConfig>(JsonConvert.SerializeObject(fallback));
                if (copy != null)
                    return copy;
            }
            return preferred ?? new AxisConfig();
        }

        /// <summary>
        /// Builds a new array each call, so profiles never share auxiliary axis objects.
        /// </summary>
        private static AxisConfig[] CreateDefaultAuxiliaryAxes()
        {
            return new[]
            {
                new AxisConfig { Name = "Auxiliary 1" },
                new AxisConfig { Name = "Auxiliary 2" },
                new AxisConfig { Name = "Auxiliary 3" },
                new AxisConfig { Name = "Auxiliary 4" },
                new AxisConfig { Name = "Auxiliary 5" },
                new AxisConfig { Name = "Auxiliary 6" }
            };
        }

        /// <summary>
        /// Keeps saved axes by position and fills the rest with defaults. For example, 4 saved axes
        /// keep slots 1 to 4, with nulls and blank names replaced, and slots 5 and 6 get defaults.
        /// With 8 saved axes, the last two are dropped.
        /// </summary>
        private static AxisConfig[] NormalizeAuxiliaryAxes(AxisConfig[] savedAxes)
        {
            var normalized = CreateDefaultAuxiliaryAxes();
            if (savedAxes == null)
            {
                return normalized;
            }

            for (int i = 0; i < Math.Min(savedAxes.Length, normalized.Length); i++)
            {
                normalized[i] = savedAxes[i] ?? new AxisConfig { Name = $"Auxiliary {i + 1}" };
                if (string.IsNullOrWhiteSpace(normalized[i].Name))
                {
                    normalized[i].Name = $"Auxiliary {i + 1}";
                }
            }

            return normalized;
        }

        /// <summary>
        /// Fields are copied one by one from the deep-copied buggy profile. Missing axes and
        /// buttons become blank instances, and a blank name becomes "Input Profile n", where n is
        /// index + 1.
        /// </summary>
        private static InputProfile BuildInputProfile(BuggyProfile buggy, int index)
        {
            // Built from a JSON copy, so the input profile shares no axis or button with the buggy.
            buggy = JsonConvert.DeserializeObject<BuggyProfile>(JsonConvert.SerializeObject(buggy))!;
            return new InputProfile
            {
                Name = string.IsNullOrWhiteSpace(buggy.Name) ? $"Input Profile {index + 1}" : buggy.Name,
                SteeringAxis = buggy.SteeringAxis ?? new AxisConfig(),
                ThrottleAxis = buggy.ThrottleAxis ?? new AxisConfig(),
                BrakeAxis = buggy.BrakeAxis ?? new AxisConfig(),
                AuxiliaryAxes = NormalizeAuxiliaryAxes(buggy.AuxiliaryAxes),
                ShiftUpButton = buggy.ShiftUpButton ?? new ButtonConfig(),
                ShiftDownButton = buggy.ShiftDownButton ?? new ButtonConfig(),
                SteeringDevice = buggy.SteeringDevice,
                ThrottleDevice = buggy.ThrottleDevice,
                BrakeDevice = buggy.BrakeDevice,
                VirtualGearboxEnabled = buggy.VirtualGearboxEnabled,
                MaxPowerPercentage = buggy.MaxPowerPercentage
            };
        }

        /// <summary>
        /// Rethrows after logging, so a failing write surfaces to the caller instead of being
        /// swallowed.
        /// </summary>
        public void Save()
        {
            lock (configLock)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                    // An unchanged serialization returns before any file I/O.
                    if (StringComparer.Ordinal.Equals(cachedJson, json))
                    {
                        return;
                    }
                    // Crash-safe save: write to a temp file, then atomically replace the target, so a crash
                    // mid-write can't leave a truncated config that Load() then refuses to parse.
                    string tempPath = ConfigPath + AppPaths.TempFileSuffix;
                    File.WriteAllText(tempPath, json);
                    // The overwrite flag lets the move replace an existing config file.
                    File.Move(tempPath, ConfigPath, true);
                    // The cache is updated only after the move succeeds, so a failed save is
                    // attempted again on the next call.
                    cachedJson = json;
                    LogService.LogInfo("Configuration saved to " + ConfigPath);
                }
                catch (Exception ex)
                {
                    LogService.LogError("Config save failed (" + ConfigPath + "): " + ex.Message, ex);
                    throw; // callers observe save failures
                }
            }
        }
    }
}
