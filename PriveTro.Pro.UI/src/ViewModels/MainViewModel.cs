using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;
using System;
using System.Threading;
using System.Diagnostics;
using PriveTro.Pro.UI.Services;
using System.Windows;
using System.Windows.Threading;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.UI.Views;

namespace PriveTro.Pro.UI.ViewModels
{
    /// <summary>
    /// Main window view model.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        // ----- Camera servo -----------------------------------------------

        private readonly CameraServoController _cameraServo = new();
        private DispatcherTimer? _cameraSaveDebounce;
        private DispatcherTimer? _cameraPositionTimer;
        private CancellationTokenSource? _cameraCaptureCts;

        [ObservableProperty] private string _cameraPositionText = string.Empty;
        [ObservableProperty] private string _cameraCaptureTarget = string.Empty;
        [ObservableProperty] private int _cameraCaptureRemaining;

        // ----- ELRS link ---------------------------------------------------

        private const int ElrsPwmMin = 172;
        /// <summary>
        /// CRSF channel range used for ELRS output; raw values outside 172..1811 fall outside the
        /// span the output scaling expects.
        /// </summary>
        private const int ElrsPwmMax = 1811;
        /// <summary>
        /// Minimum gap between ELRS reconnect attempts, paced against _lastElrsReconnectAttemptUtc
        /// so a missing port is not reopened on every tick.
        /// </summary>
        private const int ElrsReconnectIntervalMs = 250;

        private readonly ElrsService _elrs;
        private readonly DirectInputService _input;
        private readonly PhysicsService _physics;
        private TrueFeelSimHubBridge _trueFeelBridge;
        private readonly LicenseService _license;
        private readonly TrueFeelLicenseService _trueFeelLicense;
        private readonly CommercialLicenseService _commercialLicense;
        private readonly ConfigService _configService;
        private readonly DemoLimiterService _demoLimiter;
        private readonly AppConfig _config;
        private readonly InputReadingService _inputReading;
        private readonly ConnectionStatusService _connectionStatusService;
        private readonly PriveTro.Pro.UI.Services.LocalizationService _localizationService;
        private BuggyOverlayWindow? _buggyOverlayWindow;
        /// <summary>
        /// Ensures the overlay opens automatically only once per connection, so a user who closes
        /// it is not shown it again until reconnecting.
        /// </summary>
        private bool _overlayAutoOpenedForCurrentConnection;
        private readonly UsageMonitorService _usageMonitor;
        private UsageWarningWindow? _usageWarningWindow;
        private DispatcherTimer? _usageTimer;
        private int _usageReportCounter;

        // ----- Input provider routing (v0.9.0) -----------------------------
        //
        // Custom property-level routing that replaces SimHub's per-property
        // bindings at runtime, with up to N steering providers and M throttle
        // providers.
        private readonly InputProviderRegistry _inputRegistry = new();
        private readonly RoutingTemplateStore _routingStore = new();
        private RoutingEngine? _routingEngine;
        /// <summary>
        /// Timestamp used to throttle routing text updates so provider polling does not flood the
        /// dispatcher.
        /// </summary>
        private DateTime _lastRoutingUiUtc;

        [ObservableProperty] private RoutingTemplateInfo? _selectedRoutingTemplate;
        [ObservableProperty] private string _routingStatus = "No template selected.";
        [ObservableProperty] private string _routingLiveText = "Pick a template + watch the SimHub tab to see live slots.";

        /// <summary>
        /// v0.9.19+ — per-provider rate stats for the Routing tab. Shows
        /// each running provider's current poll rate + max latency.
        /// </summary>
        [ObservableProperty] private string _routingProfileCredits = "No active providers.";

        // ----- VTX provisioning (v0.9.0) -----------------------------------

        private readonly VtxProvisioningService _vtxProvisioning = new();

        [ObservableProperty] private string _vtxSelectedComPort = string.Empty;
        [ObservableProperty] private string _vtxStatusText = "Disconnected.";
        [ObservableProperty] private bool _vtxGenerateNewKey;   // default REUSE

        // Fixed alternating-heartbeat cadence — not user-configurable:
        // 64 half-ticks of 400 ms each.
        private const int VtxHbHalfTicks = 64;
        /// <summary>
        /// With 64 half-ticks of 400 ms each, one full heartbeat cycle lasts 64 × 400 = 25,600 ms,
        /// about 25.6 s.
        /// </summary>
        private const double VtxHbPeriodMs = 400.0;
        /// <summary>
        /// Current half of the alternating heartbeat; flips each time VtxHbPeriodMs has elapsed
        /// since _vtxHbToggleUtc.
        /// </summary>
        private bool _vtxHbPhase;
        /// <summary>
        /// MinValue makes the first elapsed-time check succeed immediately, so the first toggle is
        /// not delayed by a full period.
        /// </summary>
        private DateTime _vtxHbToggleUtc = DateTime.MinValue;

        // ----- ELRS binding phrase pairing (v0.9.0) ------------------------

        private readonly ElrsPairingService _elrsPairing = new();

        [ObservableProperty] private string _elrsPhrase = string.Empty;
        [ObservableProperty] private string _elrsStatus = "Enter a phrase and click Generate or paste your own.";
        // Colored result line for the last pairing attempt.
        [ObservableProperty] private string _elrsResultIcon = string.Empty;
        [ObservableProperty] private string _elrsResultText = string.Empty;
        [ObservableProperty] private string _elrsResultColor = "#FF888888";

        // ----- ELRS Wi-Fi SSID indicator (v0.9.0) --------------------------

        [ObservableProperty] private string _wifiSsidText = "(not connected)";
        [ObservableProperty] private string _wifiSsidColor = "#FF888888";
        private DispatcherTimer? _wifiTimer;

        // ----- Firmware flashing (v0.9.0) ----------------------------------

        private readonly Rp2040FlashService _rp2040Flash = new();

        [ObservableProperty] private string _flashStatus = "Ready.";

        // Activity detection for the heartbeat. Tracked per-tick delta.
        private DateTime _lastInputActivityUtc = DateTime.UtcNow;
        /// <summary>
        /// Previous per-axis readings; the activity check compares each tick against these, so they
        /// must be refreshed every tick or the delta grows without bound.
        /// </summary>
        private double _lastActSteer;
        private double _lastActThr;
        private double _lastActBrake;

        private CancellationTokenSource? _cts;
        private Task? _loopTask;
        private CancellationTokenSource? _uiUpdateCts;
        private DispatcherTimer? _uiTimer;
        private bool _sendToComEnabled;
        private DateTime _lastElrsReconnectAttemptUtc = DateTime.MinValue;

        // ---- Shared safety / lifecycle state ----
        private SafetyState _safetyState = new();
        /// <summary>
        /// Int rather than bool so it can be used as a flag with Interlocked, coalescing many
        /// background input events into a single pending dispatcher update.
        /// </summary>
        private int _inputUiUpdatePending;

        // Latest raw input values, updated from device events on a background thread.
        // Read by UpdateInputs (UI dispatcher thread) to populate the UI properties.
        private double _latestSteeringInput;
        private double _latestThrottleInput;
        private double _latestBrakeInput;

        // ---- Soft fail-safe ----
        // Tracks the last valid reading per axis fed by an active wheel event. When a
        // wheel/pedal device disconnects, DirectInputService stops firing events and
        // _latest* values freeze at the last values read before disconnect. Without a
        // watchdog, PhysicsService keeps transmitting the frozen value to the COM port,
        // so the buggy keeps moving even after the wheel is gone. A 0.5 s watchdog
        // forces the latest-* values back to neutral when no event has arrived, which
        // gives ELRS flight mode a clean Centre / Zero-throttle pulse to failsafe on.
        // The threshold is generous to ride over short input gaps (e.g. SimHub polling
        // hiccups) without false positives.
        private DateTime _lastValidSteeringUtc = DateTime.UtcNow;
        /// <summary>
        /// Steering and propulsion have separate watchdog timestamps so a lost pedal device
        /// neutralises throttle and brake even while the wheel keeps reporting.
        /// </summary>
        private DateTime _lastValidPropulsionUtc = DateTime.UtcNow;
        /// <summary>
        /// Initialised to UtcNow rather than MinValue so the 0.5 s watchdog does not fire at
        /// startup before the first device event arrives.
        /// </summary>
        private double _lastValidSteeringInput;
        private double _lastValidThrottleInput;
        private double _lastValidBrakeInput;

        // Throttle safety hold: when the persisted ThrottleSafetyHold config
        // key for this profile is ON, the next ARM is held at PWM 0 until the
        // trigger passes through ThrottleSafetyReleaseThreshold after the arm
        // press. Once unlocked the gate stays unlocked for the rest of the
        // session.
        private bool _throttleSafetyHold;
        /// <summary>
        /// Trigger travel (0..1 scale) the throttle must pass after the arm press before PWM leaves
        /// 0; 0.05 means 5 % of travel.
        /// </summary>
        private const double ThrottleSafetyReleaseThreshold = 0.05;

        [ObservableProperty]
        private bool _isArmed;

        [ObservableProperty]
        private bool _isInFailsafe;

        [ObservableProperty]
        private int _armingCountdown; // seconds remaining until arming

        // Long-press threshold for the arming button (seconds).
        private const double ArmingLongPressSeconds = 3.0;

        // How long RC failsafe must persist before it is acted on. A 200 ms
        // window comfortably absorbs occasional SimHub UDP gaps.
        private const double FailsafeDebounceSeconds = 0.2;

        // Long-press tracking. Updated in the arming poll tick from
        // `_inputReading.IsArmingButtonPressed` — not from the discrete
        // `ButtonPressed` / `ButtonReleased` events, which require the native
        // joystick poll to succeed reliably and have been observed to miss
        // intermittently. Sampling the bool directly bypasses the event
        // delivery layer entirely.
        private DateTime _armingButtonPressStartUtc = DateTime.MinValue;
        /// <summary>
        /// Edge detection for the long press: a rising edge records _armingButtonPressStartUtc, and
        /// holding for ArmingLongPressSeconds (3 s) completes arming.
        /// </summary>
        private bool _armingButtonWasPressedLastTick;
        /// <summary>
        /// Keeps a repeatedly failing button read from logging on every poll tick; only the first
        /// failure is written.
        /// </summary>
        private bool _armingButtonReadErrorLogged;

        // True once IsArmingButtonPressed has returned 'false' since arming
        // started. Required before any countdown reading is trusted — defeats
        // the post-Disarm "release-then-repress" false trigger.
        private bool _armingButtonSeenReleased;

        private string _videoStatusText = string.Empty;

        private const string VideoAppZipUrl = "https://vendor.example/static/privetro-video.zip";

        private string _videoDownloadStatus = string.Empty;

        // Tracks the last FFB state written to reduce log noise
        private DateTime _lastFfbUpdateUtc = DateTime.MinValue;

        // UI capture for shift button mapping
        private CancellationTokenSource? _shiftButtonCaptureCts;

        // Single-fire guard for OnClosing — Window.Close() can be invoked more than
        // once during shutdown (e.g., user lifts the Exit warning then closes again).
        private bool _isShuttingDown;

        // Volatile because imperative FFB Test writes happen on the UI
        // thread while a subsequent SimHub packet may clear them from the
        // FFB worker thread.
        private volatile bool _isFfbTesting;

        // Spring constants (kept in sync with PhysicsService). The UI clamp
        // must allow users to exceed the engine-smooth band or the value
        // bound to TrueFeel settings never reaches above 1.0.
        private const double MaxSteeringSpringStrength = 2.0;     // Matches PhysicsService.MaxSteeringSpringStrength
        /// <summary>
        /// Upper clamp for the spring speed factor; the UI range must match PhysicsService so a
        /// value stored by one side is not cut off by the other.
        /// </summary>
        private const double MaxSteeringSpringSpeedFactor = 3.0;

        /// <summary>
        /// Real FFB values older than 350 ms count as stale and are not shown as live feedback.
        /// </summary>
        private const double RealFfbStaleMs = 350.0;
        /// <summary>
        /// Low-pass weight for _realFfbFiltered: filtered += 0.30 × (raw − filtered). A jump from 0
        /// to 100 % shows as 30 %, then 51 %, then 65.7 %.
        /// </summary>
        private const double RealFfbLpAlpha = 0.30;

        private string _ffbModeLabel = "—";

        private string _ffbEffectLabel = "Idle";

        // Marked volatile because PhysicsService.GetFfbOverride() runs on
        // SimHub's AccelerationUpdated thread while the Calibrate button
        // toggles this flag from the UI thread.
        private volatile bool _ffbCalibrating;
        // Direct PWM override for the damp-stop calibration sequence. null
        // means "no override, run normal damp-stop in calibration".
        // When set, never drops below the motor dead
        // zone — used for the NEUTRAL hold so the veto stays alive.
        private int? _ffbCalOverridePwm;
        /// <summary>
        /// Starts at 1500, the servo centre pulse, so calibration logic has a neutral value before
        /// any steering PWM has been sent.
        /// </summary>
        private int _lastSentSteerPwm = 1500;
        private string _ffbCalStatus = "";

        /// <summary>
        /// Sets or clears the "Demo limits active" alert shown above the
        /// connection status.
        /// </summary>
        [ObservableProperty]
        private bool _demoThrottleLimited;

        // -------- General ---------
        [ObservableProperty]
        private string _windowTitle = "PRIVETRO-Pro";

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ResetCurrentProfileCommand))]
        [NotifyCanExecuteChangedFor(nameof(CalibrateFfbCommand))]
        private bool _isConnected;

        [ObservableProperty]
        private bool _isPro;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CalibrateFfbCommand))]
        private bool _isTrueFeelUnlocked;

        [ObservableProperty]
        private bool _isCommercialActive;

        [ObservableProperty]
        private bool _isCommercialExpired;

        [ObservableProperty]
        private string _commercialStatusText = "Inactive";

        [ObservableProperty]
        private string _connectionStatus = "Disconnected";

        [ObservableProperty]
        private string _safetyStatus = "Arming: neutral";

        [ObservableProperty]
        private bool _isWindowFocused = true;

        [ObservableProperty]
        private bool _isCapturingShiftButton;

        [ObservableProperty]
        private string _shiftCaptureStatus = string.Empty;

        // -------- Live Data ---------
        [ObservableProperty]
        private double _steeringInput;

        [ObservableProperty]
        private double _throttleInput;

        [ObservableProperty]
        private double _brakeInput;

        [ObservableProperty]
        private double _ffbOutputPercent;

        [ObservableProperty]
        private int _steeringPwm;

        [ObservableProperty]
        private int _throttlePwm;

        [ObservableProperty]
        private double _virtualSpeed; // m/s

        // false = Metric (km/h), true = Imperial (mi/h)
        private bool _useImperialUnits;

        [ObservableProperty]
        private int _currentGear = 1;

        [ObservableProperty]
        private string _currentPowerMode = "ECO";

        [ObservableProperty]
        private ObservableCollection<string> _buggyProfiles = new();

        [ObservableProperty]
        private string? _selectedBuggyProfile;

        // The name of the buggy profile currently loaded into the running tuning.
        [ObservableProperty]
        private string _currentBuggyProfileName = string.Empty;

        // -------- Profile slots (max 8) --------
        [ObservableProperty]
        private ObservableCollection<ProfileListItem> _profileList = new();

        /// <summary>
        /// Profile slots are capped at 8; adding beyond this count must be refused rather than
        /// appended to ProfileList.
        /// </summary>
        private const int MaxProfiles = 8;

        // -------- Settings ---------
        [ObservableProperty]
        private ObservableCollection<CultureInfo> _availableLanguages = new();

        [ObservableProperty]
        private CultureInfo? _selectedLanguage;

        [ObservableProperty]
        private ObservableCollection<string> _comPorts = new();

        private string? _selectedComPort;
        private string _simHubSourceText = "Detecting SimHub games...";

        // Arming button capture state
        [ObservableProperty]
        private bool _isCapturingArmingButton;

        [ObservableProperty]
        private int _armingButtonCaptureRemaining;

        private CancellationTokenSource? _armingButtonCaptureCts;

        private VideoLinkStatusService _videoLink = new();
        private TelemetryReceiverService _telemetry = new(new MavlinkPrivetroDecoder());

        // Filtered FFB output (low-pass) to smooth UI feedback
        private double _realFfbFiltered;

        private SimHubDebugWindow? _simHubDebugWindow;
        private TrueFeelDebugWindow? _trueFeelDebugWindow;
        private TelemetryMonitorWindow? _telemetryMonitorWindow;
        private TelemetryHudWindow? _telemetryHudWindow;

        // True iff this machine had a valid (watermark-bound) licence blob at
        // MainViewModel construction time, i.e. the user had activated before.
        private readonly bool _hadPriorUseAtStartup;

        // -------- Licensing ---------

        private const string CommercialRenewalUrl = "https://vendor.example/product/privetro-pro-commercial-renewal/";
        private const double CommercialRenewReminderDays = 7.0;
        /// <summary>
        /// Reminder spacing in days: renewal prompts repeat every 7 days before expiry and every 30
        /// days after it.
        /// </summary>
        private const double CommercialExpiredReminderDays = 30.0;
    }
}
