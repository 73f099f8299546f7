using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PriveTro.Pro.Core.Models;

/// <summary>
/// Persisted settings root, read and written with Newtonsoft.Json. Lists marked
/// ObjectCreationHandling.Replace are swapped whole on load; under the default reuse handling,
/// saved items would be appended after the three default profiles and duplicate them.
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Buggy (car type) variant list.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<BuggyProfile> BuggyProfiles { get; set; } = new List<BuggyProfile>
        {
            new BuggyProfile { Name = ha.ik.eO() },
            new BuggyProfile { Name = ha.ik.eP() },
            new BuggyProfile { Name = ha.ik.ep() }
        };

    /// <summary>
    /// Input device profile list. CurrentProfileIndex is shared with BuggyProfiles.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<InputProfile> InputProfiles { get; set; } = new List<InputProfile>
        {
            new InputProfile { Name = ha.ik.eo() },
            new InputProfile { Name = ha.ik.eQ() },
            new InputProfile { Name = ha.ik.eq() }
        };

    /// <summary>Currently active profile index (shared by BuggyProfile and InputProfile).</summary>
    public int CurrentProfileIndex { get; set; } = 0;

    // --- Computed properties ---
    [JsonIgnore]
    public BuggyProfile CurrentBuggyProfile => BuggyProfiles[Math.Clamp(CurrentProfileIndex, 0, Math.Max(0, BuggyProfiles.Count - 1))];
    /// <summary>
    /// Both profile getters clamp the one shared CurrentProfileIndex against their own list, so
    /// lists of different length can resolve to different slots. For example, index 4 with three
    /// items gives item 2. Math.Max keeps the clamp bounds valid for an empty list, but indexing
    /// still needs at least one item.
    /// </summary>
    [JsonIgnore]
    public InputProfile CurrentInputProfile => InputProfiles[Math.Clamp(CurrentProfileIndex, 0, Math.Max(0, InputProfiles.Count - 1))];

    /// <summary>Combined alias: active device profile (including axis mapping).</summary>
    [JsonIgnore]
    public InputProfile CurrentProfile => CurrentInputProfile;

    /// <summary>Active steering AxisConfig — shortcut to CurrentInputProfile.SteeringAxis.</summary>
    [JsonIgnore]
    public AxisConfig SteeringAxis => CurrentInputProfile.SteeringAxis;

    /// <summary>Active throttle AxisConfig — shortcut to CurrentInputProfile.ThrottleAxis.</summary>
    [JsonIgnore]
    public AxisConfig ThrottleAxis => CurrentInputProfile.ThrottleAxis;

    /// <summary>Active brake AxisConfig — shortcut to CurrentInputProfile.BrakeAxis.</summary>
    [JsonIgnore]
    public AxisConfig BrakeAxis => CurrentInputProfile.BrakeAxis;

    /// <summary>Active auxiliary axis array.</summary>
    [JsonIgnore]
    public AxisConfig[] AuxiliaryAxes => CurrentInputProfile.AuxiliaryAxes;

    /// <summary>Active shift-up button config — shortcut to CurrentInputProfile.ShiftUpButton.</summary>
    [JsonIgnore]
    public ButtonConfig ShiftUpButton => CurrentInputProfile.ShiftUpButton;

    /// <summary>Active shift-down button config — shortcut to CurrentInputProfile.ShiftDownButton.</summary>
    [JsonIgnore]
    public ButtonConfig ShiftDownButton => CurrentInputProfile.ShiftDownButton;

    /// <summary>Calibration and hardware compatibility settings of the currently active buggy profile — shortcut to CurrentBuggyProfile.BuggyCalibration.</summary>
    [JsonIgnore]
    public BuggyCalibrationConfig BuggyCalibration => CurrentBuggyProfile.BuggyCalibration;

    /// <summary>
    /// Serial port name for the transmitter link.
    /// </summary>
    public string ComPort { get; set; } = ha.ik.eR();
    public string Language { get; set; } = ha.ik.er();

    // --- MOZA Direct FFB ---
    public bool MozaFfbInvert { get; set; } = false;

    // --- ELRS Connection Mode ---
    public bool ElrsDirectUsbMode { get; set; } = false;
    /// <summary>
    /// Serial speed used with ElrsDirectUsbMode; it must match the device's rate or the frames will
    /// not decode.
    /// </summary>
    public int ElrsBaudRate { get; set; } = 115200;

    /// <summary>Virtual Gearbox setting of the current InputProfile.</summary>
    [JsonIgnore]
    public bool VirtualGearboxEnabled => CurrentInputProfile.VirtualGearboxEnabled;

    [JsonIgnore]
    public bool GearPowerLimitEnabled => CurrentInputProfile.GearPowerLimitEnabled;

    /// <summary>Maximum power limit value for the current InputProfile.</summary>
    [JsonIgnore]
    public int MaxPowerPercentage => CurrentInputProfile.MaxPowerPercentage;

    /// <summary>Whether the current InputProfile has completed its initial manual-range calibration.</summary>
    [JsonIgnore]
    public bool IsInputCalibrated => CurrentInputProfile.IsInputCalibrated;

    // ==========================================
    // --- Telemetry (RPM/Speed) Integration Settings ---
    // ==========================================
    public string SimHubIp { get; set; } = ha.ik.dZ();
    /// <summary>
    /// UDP port for the telemetry feed; the listener and the sender must agree on it.
    /// </summary>
    public int SimHubUdpPort { get; set; } = 20777;

    // Telemetry sensitivity adjustment (multiplier)
    public double SimSwayGain { get; set; } = 5.0; // Chassis sway strength
    /// <summary>
    /// Multipliers applied to telemetry motion; 1.0 leaves the value unscaled and 5.0 multiplies it
    /// fivefold.
    /// </summary>
    public double SimSurgeGain { get; set; } = 1.0; // Chassis bump strength

    // --- Simulated SimHub Telemetry ---
    public bool ReverseMinHalf { get; set; } = false;
    /// <summary>
    /// Enabled by default, so motion data exists even without a live telemetry feed.
    /// </summary>
    public bool SimulatedSimHubEnabled { get; set; } = true;

    // --- Video Viewer Integration Settings ---
    public bool VideoLaunchOnConnect { get; set; } = false;
    public string VideoExePath { get; set; } = ha.ik.d(); // Viewer program path
    public string VideoDevice { get; set; } = ha.ik.eS();
    /// <summary>
    /// Must be a channel the viewer device accepts together with VideoBandwidth.
    /// </summary>
    public int VideoChannel { get; set; } = 52; // WIFI channel
    public string VideoBandwidth { get; set; } = ha.ik.es();
    public string VideoKeyPath { get; set; } = ha.ik.d(); // Security key path
    public string VideoCodec { get; set; } = ha.ik.eT();

    public string VideoPanel { get; set; } = ha.ik.et();
    public string VideoRfPanel { get; set; } = ha.ik.eU();
    public bool VideoFullscreen { get; set; } = false;
    /// <summary>
    /// Passed through to the viewer in addition to the options above.
    /// </summary>
    public string VideoExtraArgs { get; set; } = ha.ik.d();

    public bool VideoPrerollEnabled { get; set; } = false;
    /// <summary>
    /// Preroll length in seconds, used only when VideoPrerollEnabled is true.
    /// </summary>
    public int VideoPrerollSeconds { get; set; } = 60;

    // --- VTx SmartAudio Integration Settings ---
    public int VtxTxPower { get; set; } = 5;
    /// <summary>
    /// Power at startup as a percentage; VtxTxPower holds a separate level value, not a percentage.
    /// </summary>
    public int VtxStartupPowerPercent { get; set; } = 60;
    public bool VtxLegalCapFr { get; set; } = true; // French legal output restriction
    public string VtxComPort { get; set; } = ha.ik.d();

    // --- Adaptive RF Output (Expert) Feature ---
    public bool AdaptiveVtxPowerEnabled { get; set; } = true;
    /// <summary>
    /// Auxiliary channel that feeds the adaptive output when AdaptiveVtxPowerEnabled is true.
    /// </summary>
    public int AdaptiveVtxPowerChannel { get; set; } = 3;

    /// <summary>
    /// Set to <c>true</c> to automatically disconnect when there is no RC input.
    /// </summary>
    public bool AutoDisconnectIdleEnabled { get; set; } = true;

    /// <summary>Waits for the configured number of minutes before disconnecting when idle.</summary>
    public int AutoDisconnectIdleMinutes { get; set; } = 5;

    // --- Advanced Routing ---
    public bool AdvancedRoutingEnabled { get; set; } = false;
    public string AdvancedRoutingTemplateId { get; set; } = ha.ik.d();

    /// <summary>Set to <c>true</c> to skip the ELRS connection guide.</summary>
    public bool SkipElrsConnectGuide { get; set; } = false;

    /// <summary>
    /// Null means no saved overlay position yet, as opposed to a position of 0.
    /// </summary>
    public double? OverlayLeft { get; set; }
    public double? OverlayTop { get; set; }

    // --- Unit settings ---
    /// <summary>
    /// Controls speed and distance unit display as well as chart axes.
    /// <c>false</c> = Metric (KM/H, km); <c>true</c> = Imperial (MPH, miles).
    /// </summary>
    public bool UseImperialUnits { get; set; } = false;

    /// <summary>Set to <c>true</c> to skip the legal/risk notice screen on the next launch.</summary>
    public bool LegalNoticeAccepted { get; set; } = false;

    /// <summary>Legal notice version value recorded when accepted.</summary>
    public string LegalNoticeAcceptedVersion { get; set; } = ha.ik.d();

    /// <summary>
    /// Safety-disclaimer version that the user has individually agreed to.
    /// </summary>
    public string SafetyDisclaimerAckedVersion { get; set; } = ha.ik.d();

    /// <summary>When enabled, connection is blocked until Arm is confirmed.</summary>
    public bool ArmingRequired { get; set; } = false;

    /// <summary>Update channel.</summary>
    public string UpdateChannel { get; set; } = ha.ik.eu();

    public bool TrueFeelSimulatedSpeedEnabled { get; set; } = false;

    /// <summary>
    /// Speed in km/h that the simulated speed reaches, regardless of UseImperialUnits.
    /// </summary>
    public double TrueFeelSimulatedSpeedKmh { get; set; } = 30.0; // Max km/h

    public bool TrueFeelOrientationFusionEnabled { get; set; } = true;

    /// <summary>
    /// Demo time left in seconds; 120.0 gives two minutes on a new config.
    /// </summary>
    public double DemoLimiterGraceRemainingSeconds { get; set; } = 120.0;

    /// <summary>Accumulated number of completed cycles in the demo timer</summary>
    public int DemoLimiterCycleCount { get; set; } = 0;

    /// <summary>
    /// Null until the demo timer first saves; paired with DemoLimiterIntegrityHash, so change them
    /// together.
    /// </summary>
    public DateTime? DemoLimiterLastUpdatedUtc { get; set; }

    public string? DemoLimiterIntegrityHash { get; set; } = ha.ik.d();

    // --- Usage time tracking ---
    /// <summary>Daily usage time table by calendar date, unit: minutes.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, double> UsageDailyMinutes { get; set; } = new();

    /// <summary>
    /// Changed together with UsageIntegrityHash whenever UsageDailyMinutes changes.
    /// </summary>
    public DateTime? UsageLastUpdatedUtc { get; set; }

    public string? UsageIntegrityHash { get; set; } = ha.ik.d();

    /// <summary>
    /// Saved in the settings file in plain form, like every other property.
    /// </summary>
    public string ConsumerKey { get; set; } = ha.ik.d();
    public string ConsumerSecret { get; set; } = ha.ik.d();

    // --- Options carried by profile export/import (ProfileExchange) ---
    public string OutputFormat { get; set; } = "CRSF";
    public bool ForceFeedbackEnabled { get; set; } = true;
    public int DebugMaxRpm { get; set; } = 8000;
    public bool WaveformPackCrawler4s { get; set; }
    public bool WaveformPackCrawler6s { get; set; }
    public bool WaveformPackCrawler9s { get; set; }
    public bool WaveformPackTransmission { get; set; }
    public bool WaveformPackElectric { get; set; }
    public bool WaveformPackWideOpen { get; set; }
    public bool WaveformPackDiesel { get; set; }
    public bool RemapSteeringFpsAlerts { get; set; }
    public int FpsAlertThreshold { get; set; } = 30;
    public string FpsAlertReceivers { get; set; } = string.Empty;
    public bool EnableSignalChannelFix { get; set; }
    public bool RewriteSimHubCoreIni { get; set; }
    public bool MaxPowerLimitEnabled { get; set; }
    public int SteeringMaxPowerLimit { get; set; } = 100;
    public int ThrottleMaxPowerLimit { get; set; } = 100;
    public int BrakeMaxPowerLimit { get; set; } = 100;
    public bool CameraServoSmooth { get; set; } = true;
    public int CameraServoStepMs { get; set; } = 20;
    public int CameraServoTimeoutMs { get; set; } = 1000;
    public bool CameraServoToggle { get; set; }
    public bool CameraServoHoldOnRealData { get; set; }
}
