/*
 * Drives a step-by-step wizard. It finds which device axes act as steering, throttle and brake,
 * records their ranges, captures two shift buttons, steps through six auxiliary detection steps
 * and writes the result into the current input profile. Every command sets CurrentStep, whose
 * change handler clears all button flags and status text and then re-enables the flags for that
 * step, so status text must be set after a step change. Several DispatcherTimers run on the UI
 * thread: a 50 ms detection timer that gathers rolling axis samples scored by DetectAxis, 20 ms
 * timers that poll one chosen axis, and a 50 ms button-edge timer. Starting any live poll first
 * stops all the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

public partial class AutoCalibrationViewModel : ObservableObject
{
    /// <summary>
    /// Exposes the same localization service that supplies every instruction and status string this
    /// view model sets.
    /// </summary>
    public LocalizationService LocalizationService => _localizationService;
    /// <summary>
    /// Source of device lists, axis reads and button reads; every timer below reads through it.
    /// </summary>
    private readonly DirectInputService _inputService;
    /// <summary>
    /// Holds CurrentInputProfile, which is both read for existing calibration values and
    /// overwritten by SaveAxisConfig and SaveShiftButtonsConfig.
    /// </summary>
    private readonly AppConfig _appConfig;
    /// <summary>
    /// Used once, in FinishCalibration, to persist the updated configuration.
    /// </summary>
    private readonly ConfigService _configService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// Created once in InitializeTimer and reused for every detection step, while the three polling
    /// timers and the button timer are rebuilt each time they start.
    /// </summary>
    private DispatcherTimer? _detectionTimer;
    private DispatcherTimer? _steeringPollingTimer;
    private DispatcherTimer? _throttlePollingTimer;
    private DispatcherTimer? _brakePollingTimer;
    private DispatcherTimer? _buttonDetectionTimer;

    /// <summary>
    /// Rolling axis samples keyed by device GUID, then axis name; StartDetection clears it and each
    /// detection tick appends one reading per axis.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<int>>> _axisMovements = null!;
    /// <summary>
    /// Last seen pressed state per device GUID and button index, used to spot false-to-true edges;
    /// only indexes that read without error at the start get an entry.
    /// </summary>
    private Dictionary<string, Dictionary<int, bool>> _buttonStates = null!;
    /// <summary>
    /// Start of the current detection run; drives the elapsed-time text, the 0.5 s warm-up and the
    /// 3 s no-movement message.
    /// </summary>
    private DateTime _detectionStartTime;
    /// <summary>
    /// MinValue lets the first evaluation run as soon as the 0.5 s warm-up has passed.
    /// </summary>
    private DateTime _lastAxisEvaluationTime = DateTime.MinValue;
    /// <summary>
    /// Device GUID and axis name joined with a bar; a re-detection of the same axis is not logged
    /// again.
    /// </summary>
    private string _lastDetectedAxisKey = string.Empty;
    /// <summary>
    /// Device list shared by axis detection and shift-button detection; StartDetection and
    /// StartShiftButtonDetection each replace it with a fresh query.
    /// </summary>
    private List<PriveTro.Pro.Core.Services.DeviceInfo>? _detectionDevices;
    /// <summary>
    /// At the 50 ms detection interval, 120 samples cover roughly the last 6 seconds of readings.
    /// </summary>
    private const int MaxDetectionSamplesPerAxis = 120;

    #region Observable Properties

    /// <summary>
    /// Setting this runs OnCurrentStepChanged, which clears every button flag and both status
    /// lines, so callers set DetectionStatus only after changing the step.
    /// </summary>
    [ObservableProperty]
    private CalibrationStep _currentStep;

    /// <summary>
    /// Main prompt; the detection routines leave it alone and report through DetectionStatus and
    /// DetectionProgressStatus instead.
    /// </summary>
    [ObservableProperty]
    private string _instructionText;

    /// <summary>
    /// Result line for detection and button capture; the detection tick also checks it when
    /// deciding whether to keep refreshing the elapsed-time text.
    /// </summary>
    [ObservableProperty]
    private string _detectionStatus = "";

    // Detection progress status - text during detection (time display), separate from DetectionStatus
    [ObservableProperty]
    private string _detectionProgressStatus = "";

    /// <summary>
    /// Starts at 32767, the midpoint of the 0–65535 range the steering maths uses, so the raw bar
    /// begins near zero; each change reruns UpdateSteeringAxisVisuals.
    /// </summary>
    [ObservableProperty]
    private int _steeringRawValue = 32767;

    /// <summary>
    /// Live throttle reading, set by DetectAxis when the axis is found and then by the throttle
    /// polling timer; NextStep copies it into Min or Max.
    /// </summary>
    [ObservableProperty]
    private int _throttleRawValue;

    /// <summary>
    /// Live brake reading, filled the same way as the throttle value and copied into the brake Min
    /// or Max by NextStep.
    /// </summary>
    [ObservableProperty]
    private int _brakeRawValue;

    // Steering visualization
    [ObservableProperty]
    private double _steeringVisualAngle;

    // Calibration visualization for axis bars
    [ObservableProperty]
    private double _steeringRawPercent;

    /// <summary>
    /// Steering position relative to the captured centre, from −100 at one lock to 100 at the
    /// other, with the sign flipped for an inverted axis.
    /// </summary>
    [ObservableProperty]
    private double _steeringCalibratedPercent;

    // Throttle/Brake visualization
    [ObservableProperty]
    private double _throttleVisualPosition;

    /// <summary>
    /// Brake travel from 0 to 100 between the confirmed Min and Max, set by UpdateBrakeVisual.
    /// </summary>
    [ObservableProperty]
    private double _brakeVisualPosition;

    // Control buttons
    [ObservableProperty]
    private bool _canProceed;

    /// <summary>
    /// Enabled when detection found no device, or no qualifying movement after 3 seconds;
    /// RetryDetection clears it and starts again.
    /// </summary>
    [ObservableProperty]
    private bool _canRetryDetection;

    [ObservableProperty]
    private bool _canRestartDetection;

    /// <summary>
    /// Set only by UpdateSkipButtonVisibility, on the three main detection steps, when the profile
    /// already names a device for that axis.
    /// </summary>
    [ObservableProperty]
    private bool _canSkipToExisting;

    /// <summary>
    /// Enabled on auxiliary detection steps; runs FinishCalibration without visiting the remaining
    /// steps.
    /// </summary>
    [ObservableProperty]
    private bool _canFinishConfiguration;

    [ObservableProperty]
    private bool _canGoBack;

    /// <summary>
    /// True on a steering, throttle or brake setting step when the profile already holds a usable
    /// range for that axis, per HasKeepValueForStep.
    /// </summary>
    [ObservableProperty]
    private bool _canKeepCurrentStep;

    #endregion

    #region Fields

    // Track if we're using existing calibration values
    private bool _usedExistingCalibration;

    // Shift button fields
    private ButtonConfig? _shiftUpButton;
    /// <summary>
    /// Set on the second distinct button press; a null capture is skipped on save, so the profile's
    /// existing button stays.
    /// </summary>
    private ButtonConfig? _shiftDownButton;
    [ObservableProperty]
    private bool _canSkipShiftButtons;
    /// <summary>
    /// Enabled after a same-button error or once both buttons are captured.
    /// </summary>
    [ObservableProperty]
    private bool _canRestartShiftButtons;
    /// <summary>
    /// True while the next pressed button becomes shift up; after the first capture every further
    /// press is treated as shift down.
    /// </summary>
    private bool _waitingForShiftUp = true;

    /// <summary>
    /// Working axis per role; null until detected or copied from the profile, and a null axis is
    /// skipped on save so the profile keeps its old entry.
    /// </summary>
    private DetectedAxis? _steeringAxis;
    private DetectedAxis? _throttleAxis;
    private DetectedAxis? _brakeAxis;

    // Detection values
    private int _steeringCenterValue;
    /// <summary>
    /// Left lock reading from TurnLeftMax; the right lock is never read but mirrored across the
    /// centre, and _steering90Value holds the reading from Turn90ForVisual.
    /// </summary>
    private int _steeringLeftMaxValue;
    private int _steeringRightMaxValue;
    private int _steering90Value;

    // Visual angle coefficient (calculated during visual calibration)
    private double _visualAngleCoefficient = 1.0;

    #endregion

    /// <summary>
    /// All four services are required; the dictionaries start empty and the detection timer is
    /// prepared but not started.
    /// </summary>
    public AutoCalibrationViewModel(DirectInputService inputService, AppConfig appConfig, ConfigService configService, LocalizationService localizationService)
    {
        _inputService = inputService ?? throw new ArgumentNullException(nameof(inputService));
        _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _axisMovements = new Dictionary<string, Dictionary<string, List<int>>>();
        _buttonStates = new Dictionary<string, Dictionary<int, bool>>();
        InstructionText = _localizationService["CalibrationWelcomeMessage"];
        InitializeTimer();
    }

    /// <summary>
    /// Builds the single 50 ms detection timer and attaches its tick handler once, so
    /// StartDetection only needs to start it.
    /// </summary>
    private void InitializeTimer()
    {
        _detectionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _detectionTimer.Tick += DetectionTimer_Tick;
    }

    /// <summary>
    /// Working record of one chosen axis; during detection Min and Max hold the sampled window
    /// range and are later replaced by the values the user confirms.
    /// </summary>
    private class DetectedAxis
    {
        public string DeviceGuid { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string AxisName { get; set; } = string.Empty;
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int CenterValue { get; set; }
        public bool Inverted { get; set; }
    }

    /// <summary>
    /// An axis counts only when the profile names a device GUID and has Max above Min; each setting
    /// step maps to its axis and every other step returns false. Example: a profile throttle with
    /// Min 0 and Max 0 gives false, so Keep stays off on all three throttle steps.
    /// </summary>
    private bool HasKeepValueForStep(CalibrationStep step)
    {
        var hasSteering = !string.IsNullOrEmpty(_appConfig.CurrentInputProfile.SteeringAxis.DeviceGuid)
                          && _appConfig.CurrentInputProfile.SteeringAxis.Max > _appConfig.CurrentInputProfile.SteeringAxis.Min;
        var hasThrottle = !string.IsNullOrEmpty(_appConfig.CurrentInputProfile.ThrottleAxis.DeviceGuid)
                          && _appConfig.CurrentInputProfile.ThrottleAxis.Max > _appConfig.CurrentInputProfile.ThrottleAxis.Min;
        var hasBrake = !string.IsNullOrEmpty(_appConfig.CurrentInputProfile.BrakeAxis.DeviceGuid)
                       && _appConfig.CurrentInputProfile.BrakeAxis.Max > _appConfig.CurrentInputProfile.BrakeAxis.Min;

        return step switch
        {
            CalibrationStep.CenterSteering or CalibrationStep.TurnLeftMax or CalibrationStep.Turn90ForVisual => hasSteering,
            CalibrationStep.SettingThrottleMin or CalibrationStep.SettingThrottleMax or CalibrationStep.TestingThrottle => hasThrottle,
            CalibrationStep.SettingBrakeMin or CalibrationStep.SettingBrakeMax or CalibrationStep.TestingBrake => hasBrake,
            _ => false
        };
    }

    /// <summary>
    /// Loads the profile's steering range into both the working axis and the capture fields; the
    /// 90° reading is set to the centre and the coefficient to 1.0, so the wheel view shows the
    /// half-range fraction × 450°, e.g. full lock at 450°.
    /// </summary>
    private void EnsureSteeringFromExisting()
    {
        var axis = _appConfig.CurrentInputProfile.SteeringAxis;
        // A detected axis is reused when present; the range fields and invert always come from
        // the profile.
        if (_steeringAxis == null)
            _steeringAxis = new DetectedAxis
            {
                DeviceGuid = axis.DeviceGuid,
                DeviceName = _appConfig.CurrentInputProfile.SteeringDevice,
                AxisName = axis.AxisName
            };
        _steeringAxis.MinValue = axis.Min;
        _steeringAxis.MaxValue = axis.Max;
        _steeringAxis.CenterValue = axis.Center;
        _steeringAxis.Inverted = axis.Invert;

        // These fields feed UpdateSteeringAxisVisuals, which prefers _steeringCenterValue over the
        // axis centre whenever it is non-zero.
        _steeringCenterValue = axis.Center;
        _steeringLeftMaxValue = axis.Min;
        _steeringRightMaxValue = axis.Max;
        _steering90Value = axis.Center;
        _visualAngleCoefficient = 1.0;

        UpdateSteeringAxisVisuals();
    }

    /// <summary>
    /// Unlike the steering version, an already detected throttle axis is kept whole;
    /// KeepCurrentStep then copies the single profile value it needs.
    /// </summary>
    private void EnsureThrottleFromExisting()
    {
        var axis = _appConfig.CurrentInputProfile.ThrottleAxis;
        if (_throttleAxis == null)
            _throttleAxis = new DetectedAxis
            {
                DeviceGuid = axis.DeviceGuid,
                DeviceName = _appConfig.CurrentInputProfile.ThrottleDevice,
                AxisName = axis.AxisName,
                MinValue = axis.Min,
                MaxValue = axis.Max,
                CenterValue = axis.Center,
                Inverted = axis.Invert
            };
    }

    /// <summary>
    /// Brake counterpart of the throttle version: profile values are used only when no brake axis
    /// exists yet.
    /// </summary>
    private void EnsureBrakeFromExisting()
    {
        var axis = _appConfig.CurrentInputProfile.BrakeAxis;
        if (_brakeAxis == null)
            _brakeAxis = new DetectedAxis
            {
                DeviceGuid = axis.DeviceGuid,
                DeviceName = _appConfig.CurrentInputProfile.BrakeDevice,
                AxisName = axis.AxisName,
                MinValue = axis.Min,
                MaxValue = axis.Max,
                CenterValue = axis.Center,
                Inverted = axis.Invert
            };
    }

    // Checks if a device name matches common steering wheel patterns
    private bool IsLikelySteeringDevice(string? deviceName)
    {
        // Null, empty or blank names never count as a wheel.
        if (string.IsNullOrWhiteSpace(deviceName))
            return false;

        // Substring tokens matched case-insensitively; generic words and brand or model tokens
        // alike, so any name containing one of them qualifies.
        var steeringKeywords = new[] {
            "wheel", "steering", "fanatec", "thrustmaster", "logitech",
            "tx ", "t300", "t500", "tmx", "moza", "simucube", "vrs",
            "asetek", "cammus", "accuforce", "leobodnar", "bodnar",
            "podium", "g25", "g27", "g29", "g920", "g923", "g25-g27",
            "g25/g27", "g-series", "csl", "clubsport", "csw", "hori"
        };

        foreach (var keyword in steeringKeywords)
        {
            if (deviceName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Besides pedal tokens, names containing the two controller tokens also checked by
    /// IsLikelyXboxDevice qualify, so gamepads get the lower 80-unit threshold and the score boost
    /// on throttle and brake steps.
    /// </summary>
    private bool IsLikelyPedalDevice(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return false;

        return deviceName.Contains("pedal", StringComparison.OrdinalIgnoreCase)
               || deviceName.Contains("he sim", StringComparison.OrdinalIgnoreCase)
               || deviceName.Contains("heusinkveld", StringComparison.OrdinalIgnoreCase)
               || deviceName.Contains("controller", StringComparison.OrdinalIgnoreCase)
               || deviceName.Contains("xbox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used only in DetectAxis, to let the brake reuse the throttle's RotationY axis on such
    /// devices without the repeat penalty.
    /// </summary>
    private bool IsLikelyXboxDevice(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return false;

        return deviceName.Contains("xbox", StringComparison.OrdinalIgnoreCase)
               || deviceName.Contains("controller", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both lists hold the same eight axis names, so the three main detection steps accept exactly
    /// those names while auxiliary and any other steps accept every name.
    /// </summary>
    private bool IsAxisRelevantForCurrentStep(string axisName)
    {
        var steeringAxes = new[] { "X", "Y", "Z", "RotationX", "RotationY", "RotationZ", "Slider0", "Slider1" };
        var pedalAxes = new[] { "X", "Y", "Z", "RotationX", "RotationY", "RotationZ", "Slider0", "Slider1" };

        return CurrentStep switch
        {
            CalibrationStep.DetectingSteering => steeringAxes.Contains(axisName),
            CalibrationStep.DetectingThrottle => pedalAxes.Contains(axisName),
            CalibrationStep.DetectingBrake => pedalAxes.Contains(axisName),
            CalibrationStep.DetectingAux1 or CalibrationStep.DetectingAux2 or
            CalibrationStep.DetectingAux3 or CalibrationStep.DetectingAux4 or
            CalibrationStep.DetectingAux5 or CalibrationStep.DetectingAux6 => true,
            _ => true
        };
    }

    /// <summary>
    /// Returns true only for a window that held a single value at or past an end of the range: (0,
    /// 0) or (65535, 65535) is stuck, while (0, 10) or (300, 300) is not.
    /// </summary>
    private static bool IsLikelyStuckExtremeAxis(int min, int max)
    {
        if (min != max)
            return false;

        return min <= 0 || min >= UInt16.MaxValue;
    }

    /// <summary>
    /// Order matters: setting the step first lets OnCurrentStepChanged reset the UI, then
    /// StartDetection clears the samples and sets fresh progress text.
    /// </summary>
    private void MoveToDetectionStep(CalibrationStep step, string instructionKey)
    {
        CurrentStep = step;
        InstructionText = _localizationService[instructionKey];
        StartDetection();
    }

    /// <summary>
    /// Clears both status lines after the step change; callers that want a waiting message set
    /// DetectionStatus after this returns.
    /// </summary>
    private void MoveToShiftButtonsStep(string instructionKey, bool startDetection)
    {
        CurrentStep = CalibrationStep.ConfiguringShiftButtons;
        InstructionText = _localizationService[instructionKey];
        DetectionStatus = "";
        DetectionProgressStatus = "";

        if (startDetection)
            StartShiftButtonDetection();
    }

    /// <summary>
    /// Toolkit-generated hook that runs only when the step value actually changes; it resets every
    /// flag and both status lines, then enables the ones that suit newValue.
    /// </summary>
    partial void OnCurrentStepChanged(CalibrationStep oldValue, CalibrationStep newValue)
    {
        UpdateSkipButtonVisibility();

        // Reset control buttons
        CanProceed = false;
        CanRetryDetection = false;
        CanRestartDetection = false;
        CanSkipToExisting = false;
        CanFinishConfiguration = false;
        CanGoBack = false;
        CanSkipShiftButtons = false;
        CanRestartShiftButtons = false;
        CanKeepCurrentStep = false;

        DetectionStatus = "";
        DetectionProgressStatus = "";

        // Set enabled buttons based on current step
        switch (newValue)
        {
            case CalibrationStep.Welcome:
                CanProceed = true;
                break;

            case CalibrationStep.DetectingSteering:
            case CalibrationStep.DetectingThrottle:
            case CalibrationStep.DetectingBrake:
            case CalibrationStep.DetectingAux1:
            case CalibrationStep.DetectingAux2:
            case CalibrationStep.DetectingAux3:
            case CalibrationStep.DetectingAux4:
            case CalibrationStep.DetectingAux5:
            case CalibrationStep.DetectingAux6:
                CanGoBack = true;
                CanRestartDetection = true;
                // Called again because the reset above has just cleared CanSkipToExisting.
                UpdateSkipButtonVisibility();
                // Show Finish button on any auxiliary detection step (after steering/throttle/brake)
                if (newValue >= CalibrationStep.DetectingAux1)
                {
                    CanFinishConfiguration = true;
                }
                break;

            case CalibrationStep.SettingThrottleMin:
            case CalibrationStep.SettingThrottleMax:
            case CalibrationStep.TestingThrottle:
            case CalibrationStep.SettingBrakeMin:
            case CalibrationStep.SettingBrakeMax:
            case CalibrationStep.TestingBrake:
            case CalibrationStep.CenterSteering:
            case CalibrationStep.TurnLeftMax:
            case CalibrationStep.Turn90ForVisual:
                CanProceed = true;
                CanGoBack = true;
                // Keep is offered only when the profile holds a usable range for this step's axis.
                CanKeepCurrentStep = HasKeepValueForStep(newValue);
                break;

            case CalibrationStep.ConfiguringShiftButtons:
                CanGoBack = true;
                CanSkipShiftButtons = true;
                break;

            case CalibrationStep.TestingSteering:
            case CalibrationStep.Complete:
                CanProceed = true;
                break;
        }
    }

    /// <summary>
    /// Keeps both steering bars in step with every raw value change, whether it comes from polling
    /// or from DetectAxis.
    /// </summary>
    partial void OnSteeringRawValueChanged(int value)
    {
        UpdateSteeringAxisVisuals();
    }

    /// <summary>
    /// Raised only by NextStep when the step is Complete.
    /// </summary>
    public event Action? CloseCalibrationWindow;

    /// <summary>
    /// Each case restores the prompt and timer the previous step had; detection steps are reentered
    /// through MoveToDetectionStep so sampling restarts, and steps reached by skipping to existing
    /// values return to the previous detection step instead.
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        switch (CurrentStep)
        {
            case CalibrationStep.DetectingSteering:
                // Stops every timer, detection included, before returning to the welcome step.
                StopAllPolling();
                CurrentStep = CalibrationStep.Welcome;
                InstructionText = _localizationService["CalibrationWelcomeMessage"];
                _usedExistingCalibration = false;
                break;

            case CalibrationStep.CenterSteering:
                StopSteeringPolling();
                MoveToDetectionStep(CalibrationStep.DetectingSteering, "DetectingSteeringMessage");
                break;

            case CalibrationStep.TurnLeftMax:
                CurrentStep = CalibrationStep.CenterSteering;
                InstructionText = _localizationService["CalibrationSteeringCenterMessage", _steeringAxis?.DeviceName ?? "", _steeringAxis?.AxisName ?? ""];
                StartSteeringPolling();
                break;

            case CalibrationStep.Turn90ForVisual:
                CurrentStep = CalibrationStep.TurnLeftMax;
                InstructionText = _localizationService["CalibrationSteeringCenterConfirmedMessage", _steeringCenterValue.ToString()];
                break;

            case CalibrationStep.DetectingThrottle:
                // With existing values in use there were no steering setting steps to return to,
                // so the user lands on steering detection and the flag is cleared.
                if (_usedExistingCalibration)
                {
                    MoveToDetectionStep(CalibrationStep.DetectingSteering, "DetectingSteeringMessage");
                    _usedExistingCalibration = false;
                }
                else
                {
                    // Steering polling restarts here because NextStep on Turn90ForVisual stopped
                    // it.
                    CurrentStep = CalibrationStep.Turn90ForVisual;
                    InstructionText = _localizationService["CalibrationSteeringVisualPromptMessage"];
                    StartSteeringPolling();
                }
                break;

            case CalibrationStep.SettingThrottleMin:
                StopThrottlePolling();
                MoveToDetectionStep(CalibrationStep.DetectingThrottle, "CalibrationDetectThrottleMessage");
                break;

            case CalibrationStep.SettingThrottleMax:
                CurrentStep = CalibrationStep.SettingThrottleMin;
                InstructionText = _localizationService["CalibrationThrottleMinPromptMessage", _throttleAxis?.DeviceName ?? "", _throttleAxis?.AxisName ?? ""];
                break;

            case CalibrationStep.TestingThrottle:
                CurrentStep = CalibrationStep.SettingThrottleMax;
                InstructionText = _localizationService["CalibrationThrottleMaxPromptMessage"];
                break;

            case CalibrationStep.DetectingBrake:
                // The flag stays set, so going back again from throttle detection also returns
                // straight to steering detection.
                if (_usedExistingCalibration)
                {
                    MoveToDetectionStep(CalibrationStep.DetectingThrottle, "CalibrationDetectThrottleMessage");
                }
                else
                {
                    CurrentStep = CalibrationStep.TestingThrottle;
                    InstructionText = _localizationService["CalibrationThrottleTestMessage"];
                    StartThrottlePolling();
                }
                break;

            case CalibrationStep.SettingBrakeMin:
                StopBrakePolling();
                MoveToDetectionStep(CalibrationStep.DetectingBrake, "CalibrationDetectBrakeMessage");
                break;

            case CalibrationStep.SettingBrakeMax:
                CurrentStep = CalibrationStep.SettingBrakeMin;
                InstructionText = _localizationService["CalibrationBrakeMinPromptMessage", _brakeAxis?.DeviceName ?? "", _brakeAxis?.AxisName ?? ""];
                break;

            case CalibrationStep.TestingBrake:
                CurrentStep = CalibrationStep.SettingBrakeMax;
                InstructionText = _localizationService["CalibrationBrakeMaxPromptMessage"];
                break;

            case CalibrationStep.ConfiguringShiftButtons:
                if (_usedExistingCalibration)
                {
                    MoveToDetectionStep(CalibrationStep.DetectingBrake, "CalibrationDetectBrakeMessage");
                }
                else
                {
                    CurrentStep = CalibrationStep.TestingBrake;
                    InstructionText = _localizationService["CalibrationBrakeTestMessage"];
                    DetectionStatus = "";
                    DetectionProgressStatus = "";
                    StartBrakePolling();
                }
                // Button detection stops on both paths; returning to this step later starts a
                // fresh capture.
                StopShiftButtonDetection();
                break;

            default:
                // For auxiliary steps (DetectingAux1-6), go back to previous
                if (CurrentStep >= CalibrationStep.DetectingAux1)
                {
                    // From the first auxiliary step the user returns to shift buttons, whose
                    // capture restarts from empty.
                    if (CurrentStep == CalibrationStep.DetectingAux1)
                    {
                        StopAllPolling();
                        MoveToShiftButtonsStep("CalibrationShiftButtonsConfigMessage", startDetection: true);
                    }
                    else
                    {
                        // Later auxiliary steps move back by one enum value; the running detection
                        // timer keeps sampling without a reset.
                        CurrentStep--;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Saves whatever has been captured so far and moves to Complete.
    /// </summary>
    [RelayCommand]
    private void FinishConfiguration()
    {
        // Finish configuration from any auxiliary detection step
        FinishCalibration();
    }

    /// <summary>
    /// Stops every timer, then starts auxiliary detection; a shift-up button already captured
    /// before skipping is still saved by FinishCalibration.
    /// </summary>
    [RelayCommand]
    private void SkipShiftButtons()
    {
        StopShiftButtonDetection();
        StopAllPolling();
        CurrentStep = CalibrationStep.DetectingAux1;
        InstructionText = _localizationService["CalibrationDetectAux1Message"];
        DetectionStatus = "";
        DetectionProgressStatus = "";
        StartDetection();
    }

    /// <summary>
    /// Clears the captures without touching the button timer, which keeps running with its stored
    /// states, so the next fresh press becomes shift up.
    /// </summary>
    [RelayCommand]
    private void RestartShiftButtons()
    {
        // Reset shift button detection and restart
        _shiftUpButton = null;
        _shiftDownButton = null;
        _waitingForShiftUp = true;
        CanProceed = false;
        CanRestartShiftButtons = false;
        CanSkipShiftButtons = true;
        InstructionText = _localizationService["CalibrationShiftButtonsConfigMessage"];
        DetectionStatus = _localizationService["CalibrationShiftButtonsWaitingUpMessage"];
        DetectionProgressStatus = "";
    }

    /// <summary>
    /// Entry from the welcome step into steering detection.
    /// </summary>
    [RelayCommand]
    private void StartCalibration()
    {
        CurrentStep = CalibrationStep.DetectingSteering;
        InstructionText = _localizationService["DetectingSteeringMessage"];
        DetectionStatus = "";
        DetectionProgressStatus = _localizationService["DetectionInProgress"];
        StartDetection();
    }

    /// <summary>
    /// Checks only that the profile names a device; it does not require the valid range that
    /// HasKeepValueForStep demands.
    /// </summary>
    private void UpdateSkipButtonVisibility()
    {
        CanSkipToExisting = false;

        switch (CurrentStep)
        {
            case CalibrationStep.DetectingSteering:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.SteeringAxis.DeviceGuid))
                    CanSkipToExisting = true;
                break;

            case CalibrationStep.DetectingThrottle:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.ThrottleAxis.DeviceGuid))
                    CanSkipToExisting = true;
                break;

            case CalibrationStep.DetectingBrake:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.BrakeAxis.DeviceGuid))
                    CanSkipToExisting = true;
                break;
        }
    }

    /// <summary>
    /// Sets the flag first so GoBack knows the setting steps were bypassed; each case replaces the
    /// working axis with a full copy of the profile entry and jumps straight to the next detection
    /// step.
    /// </summary>
    [RelayCommand]
    private void SkipToExistingCalibration()
    {
        _usedExistingCalibration = true;

        switch (CurrentStep)
        {
            case CalibrationStep.DetectingSteering:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.SteeringAxis.DeviceGuid))
                {
                    _steeringAxis = new DetectedAxis
                    {
                        DeviceGuid = _appConfig.CurrentInputProfile.SteeringAxis.DeviceGuid,
                        DeviceName = _appConfig.CurrentInputProfile.SteeringDevice,
                        AxisName = _appConfig.CurrentInputProfile.SteeringAxis.AxisName,
                        MinValue = _appConfig.CurrentInputProfile.SteeringAxis.Min,
                        MaxValue = _appConfig.CurrentInputProfile.SteeringAxis.Max,
                        CenterValue = _appConfig.CurrentInputProfile.SteeringAxis.Center,
                        Inverted = _appConfig.CurrentInputProfile.SteeringAxis.Invert
                    };
                    MoveToDetectionStep(CalibrationStep.DetectingThrottle, "CalibrationDetectThrottleMessage");
                }
                break;

            case CalibrationStep.DetectingThrottle:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.ThrottleAxis.DeviceGuid))
                {
                    _throttleAxis = new DetectedAxis
                    {
                        DeviceGuid = _appConfig.CurrentInputProfile.ThrottleAxis.DeviceGuid,
                        DeviceName = _appConfig.CurrentInputProfile.ThrottleDevice,
                        AxisName = _appConfig.CurrentInputProfile.ThrottleAxis.AxisName,
                        MinValue = _appConfig.CurrentInputProfile.ThrottleAxis.Min,
                        MaxValue = _appConfig.CurrentInputProfile.ThrottleAxis.Max,
                        CenterValue = _appConfig.CurrentInputProfile.ThrottleAxis.Center,
                        Inverted = _appConfig.CurrentInputProfile.ThrottleAxis.Invert
                    };
                    MoveToDetectionStep(CalibrationStep.DetectingBrake, "CalibrationDetectBrakeMessage");
                }
                break;

            case CalibrationStep.DetectingBrake:
                if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.BrakeAxis.DeviceGuid))
                {
                    _brakeAxis = new DetectedAxis
                    {
                        DeviceGuid = _appConfig.CurrentInputProfile.BrakeAxis.DeviceGuid,
                        DeviceName = _appConfig.CurrentInputProfile.BrakeDevice,
                        AxisName = _appConfig.CurrentInputProfile.BrakeAxis.AxisName,
                        MinValue = _appConfig.CurrentInputProfile.BrakeAxis.Min,
                        MaxValue = _appConfig.CurrentInputProfile.BrakeAxis.Max,
                        CenterValue = _appConfig.CurrentInputProfile.BrakeAxis.Center,
                        Inverted = _appConfig.CurrentInputProfile.BrakeAxis.Invert
                    };
                    // Stops the still running detection timer before button capture starts.
                    StopAllPolling();
                    MoveToShiftButtonsStep("CalibrationShiftButtonsConfigMessage", startDetection: true);
                }
                break;
        }
    }

    /// <summary>
    /// Restarts sampling from an empty window and a new start time.
    /// </summary>
    [RelayCommand]
    private void RetryDetection()
    {
        CanRetryDetection = false;
        StartDetection();
    }

    /// <summary>
    /// Ignored outside detection steps; StartDetection itself clears CanRetryDetection, so on those
    /// steps this behaves like RetryDetection.
    /// </summary>
    [RelayCommand]
    private void RestartDetection()
    {
        if (CurrentStep == CalibrationStep.DetectingSteering ||
            CurrentStep == CalibrationStep.DetectingThrottle ||
            CurrentStep == CalibrationStep.DetectingBrake ||
            (CurrentStep >= CalibrationStep.DetectingAux1 && CurrentStep <= CalibrationStep.DetectingAux6))
        {
            StartDetection();
        }
    }

    /// <summary>
    /// Does nothing unless HasKeepValueForStep allowed it; each case advances as NextStep would,
    /// but takes the profile's value instead of the live reading.
    /// </summary>
    [RelayCommand]
    private void KeepCurrentStep()
    {
        if (!CanKeepCurrentStep)
            return;

        switch (CurrentStep)
        {
            case CalibrationStep.CenterSteering:
            case CalibrationStep.TurnLeftMax:
            case CalibrationStep.Turn90ForVisual:
                // Keeping any one steering step keeps the whole profile steering calibration and
                // skips straight to throttle detection.
                EnsureSteeringFromExisting();
                StopSteeringPolling();
                MoveToDetectionStep(CalibrationStep.DetectingThrottle, "CalibrationDetectThrottleMessage");
                break;

            case CalibrationStep.SettingThrottleMin:
                EnsureThrottleFromExisting();
                // Only Min comes from the profile; a throttle axis found by detection keeps its
                // detected device and axis name.
                _throttleAxis!.MinValue = _appConfig.CurrentInputProfile.ThrottleAxis.Min;
                CurrentStep = CalibrationStep.SettingThrottleMax;
                InstructionText = _localizationService["CalibrationThrottleMaxPromptMessage"];
                break;

            case CalibrationStep.SettingThrottleMax:
                EnsureThrottleFromExisting();
                _throttleAxis!.MaxValue = _appConfig.CurrentInputProfile.ThrottleAxis.Max;
                CurrentStep = CalibrationStep.TestingThrottle;
                InstructionText = _localizationService["CalibrationThrottleTestMessage"];
                break;

            case CalibrationStep.TestingThrottle:
                // Min and Max stay whatever the earlier steps set.
                EnsureThrottleFromExisting();
                StopThrottlePolling();
                MoveToDetectionStep(CalibrationStep.DetectingBrake, "CalibrationDetectBrakeMessage");
                break;

            case CalibrationStep.SettingBrakeMin:
                EnsureBrakeFromExisting();
                _brakeAxis!.MinValue = _appConfig.CurrentInputProfile.BrakeAxis.Min;
                CurrentStep = CalibrationStep.SettingBrakeMax;
                InstructionText = _localizationService["CalibrationBrakeMaxPromptMessage"];
                break;

            case CalibrationStep.SettingBrakeMax:
                EnsureBrakeFromExisting();
                _brakeAxis!.MaxValue = _appConfig.CurrentInputProfile.BrakeAxis.Max;
                CurrentStep = CalibrationStep.TestingBrake;
                InstructionText = _localizationService["CalibrationBrakeTestMessage"];
                break;

            case CalibrationStep.TestingBrake:
                EnsureBrakeFromExisting();
                StopBrakePolling();
                MoveToShiftButtonsStep("CalibrationShiftButtonsConfigMessage", startDetection: true);
                // Set after the step change, since OnCurrentStepChanged clears it.
                DetectionStatus = _localizationService["CalibrationShiftButtonsWaitingUpMessage"];
                break;
        }
    }

    /// <summary>
    /// Main forward command: each case commits the current live reading or detected axis and
    /// advances; any exception is logged and shown as a generic error, leaving the step wherever it
    /// had got to.
    /// </summary>
    [RelayCommand]
    private void NextStep()
    {
        try
        {
            switch (CurrentStep)
            {
                case CalibrationStep.DetectingSteering:
                    // Check if steering axis was detected
                    if (_steeringAxis != null)
                    {
                        CurrentStep = CalibrationStep.CenterSteering;
                        InstructionText = _localizationService["CalibrationSteeringCenterMessage", _steeringAxis.DeviceName, _steeringAxis.AxisName];
                        StartSteeringPolling();
                    }
                    // Nothing happens while no steering axis has been detected.
                    break;

                case CalibrationStep.CenterSteering:
                    // The live reading at the moment of confirmation becomes the centre.
                    _steeringCenterValue = SteeringRawValue;
                    UpdateSteeringAxisVisuals();
                    InstructionText = _localizationService["CalibrationSteeringCenterConfirmedMessage", _steeringCenterValue.ToString()];
                    CurrentStep = CalibrationStep.TurnLeftMax;
                    break;

                case CalibrationStep.TurnLeftMax:
                    _steeringLeftMaxValue = SteeringRawValue;
                    // Only one lock is read; the other is mirrored across the centre and clamped
                    // to 0–65535. Example: centre 32000 and left 10000 give a half-range of 22000
                    // and right 54000; left 60000 gives right 4000.
                    var halfRangeFromCenter = Math.Abs(_steeringLeftMaxValue - _steeringCenterValue);
                    if (_steeringLeftMaxValue <= _steeringCenterValue)
                        _steeringRightMaxValue = Math.Clamp(_steeringCenterValue + halfRangeFromCenter, 0, 65535);
                    else
                        _steeringRightMaxValue = Math.Clamp(_steeringCenterValue - halfRangeFromCenter, 0, 65535);
                    UpdateSteeringAxisVisuals();
                    // Must run before Turn90ForVisual, whose coefficient reads the Min and Max set
                    // here.
                    CalculateSteeringCalibration();
                    CurrentStep = CalibrationStep.Turn90ForVisual;
                    InstructionText = _localizationService["CalibrationSteeringVisualPromptMessage"];
                    break;

                case CalibrationStep.Turn90ForVisual:
                    _steering90Value = SteeringRawValue;
                    CalculateVisualAngleCoefficient();
                    StopSteeringPolling();
                    MoveToDetectionStep(CalibrationStep.DetectingThrottle, "CalibrationDetectThrottleMessage");
                    break;

                case CalibrationStep.TestingSteering:
                    // Returns to the 90° step so the visual angle can be captured again.
                    CurrentStep = CalibrationStep.Turn90ForVisual;
                    InstructionText = _localizationService["CalibrationSteeringVisualPromptMessage"];
                    break;

                case CalibrationStep.DetectingThrottle:
                    if (_throttleAxis != null)
                    {
                        CurrentStep = CalibrationStep.SettingThrottleMin;
                        InstructionText = _localizationService["CalibrationThrottleMinPromptMessage", _throttleAxis.DeviceName, _throttleAxis.AxisName];
                        StartThrottlePolling();
                    }
                    break;

                case CalibrationStep.SettingThrottleMin:
                    // The pedal position at confirmation becomes Min; Min can end up above Max for
                    // a reversed pedal, which UpdateThrottleVisual handles.
                    _throttleAxis!.MinValue = ThrottleRawValue;
                    CurrentStep = CalibrationStep.SettingThrottleMax;
                    InstructionText = _localizationService["CalibrationThrottleMaxPromptMessage"];
                    break;

                case CalibrationStep.SettingThrottleMax:
                    _throttleAxis!.MaxValue = ThrottleRawValue;
                    CurrentStep = CalibrationStep.TestingThrottle;
                    InstructionText = _localizationService["CalibrationThrottleTestMessage"];
                    break;

                case CalibrationStep.TestingThrottle:
                    StopThrottlePolling();
                    MoveToDetectionStep(CalibrationStep.DetectingBrake, "CalibrationDetectBrakeMessage");
                    break;

                case CalibrationStep.DetectingBrake:
                    if (_brakeAxis != null)
                    {
                        CurrentStep = CalibrationStep.SettingBrakeMin;
                        InstructionText = _localizationService["CalibrationBrakeMinPromptMessage", _brakeAxis.DeviceName, _brakeAxis.AxisName];
                        StartBrakePolling();
                    }
                    break;

                case CalibrationStep.SettingBrakeMin:
                    // Brake Min is taken from the live reading like throttle; Min above Max is
                    // allowed here too.
                    _brakeAxis!.MinValue = BrakeRawValue;
                    CurrentStep = CalibrationStep.SettingBrakeMax;
                    InstructionText = _localizationService["CalibrationBrakeMaxPromptMessage"];
                    break;

                case CalibrationStep.SettingBrakeMax:
                    _brakeAxis!.MaxValue = BrakeRawValue;
                    CurrentStep = CalibrationStep.TestingBrake;
                    InstructionText = _localizationService["CalibrationBrakeTestMessage"];
                    break;

                case CalibrationStep.TestingBrake:
                    StopBrakePolling();
                    // Start shift button configuration after brake
                    MoveToShiftButtonsStep("CalibrationShiftButtonsConfigMessage", startDetection: true);
                    // Set after the step change, since OnCurrentStepChanged clears status text.
                    DetectionStatus = _localizationService["CalibrationShiftButtonsWaitingUpMessage"];
                    break;

                case CalibrationStep.ConfiguringShiftButtons:
                    StopShiftButtonDetection();
                    // Move to auxiliary joystick detection
                    CurrentStep = CalibrationStep.DetectingAux1;
                    InstructionText = _localizationService["CalibrationDetectAux1Message"];
                    CanFinishConfiguration = true;
                    // Detection restarts with fresh samples; its timer was stopped by
                    // StopAllPolling when brake polling began.
                    StartDetection();
                    break;

                case CalibrationStep.DetectingAux1:
                case CalibrationStep.DetectingAux2:
                case CalibrationStep.DetectingAux3:
                case CalibrationStep.DetectingAux4:
                case CalibrationStep.DetectingAux5:
                    // After detecting an auxiliary axis, move to next. DetectingAux1 + step => DetectingAux2, etc.
                    var currentAuxNum = CurrentStep - CalibrationStep.DetectingAux1 + 1;
                    CurrentStep++;
                    if (CurrentStep <= CalibrationStep.DetectingAux6)
                    {
                        InstructionText = _localizationService["CalibrationDetectAuxGenericMessage", (currentAuxNum + 1).ToString()];
                        StartDetection();
                    }
                    else
                    {
                        // All auxiliary joysticks detected, finish calibration
                        FinishCalibration();
                    }
                    break;

                case CalibrationStep.DetectingAux6:
                    // Last auxiliary axis detected, finish calibration
                    FinishCalibration();
                    break;

                case CalibrationStep.Complete:
                    // Close the calibration window
                    CloseCalibrationWindow?.Invoke();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and surfaced through DetectionStatus instead of propagating out of
            // the command.
            LogService.LogError("Exception in NextStep", ex);
            DetectionStatus = _localizationService["ApplicationUnexpectedErrorMessage"];
        }
    }

    /// <summary>
    /// Resets the sample window, start time and evaluation clock, queries and initializes every
    /// device, and starts the shared 50 ms timer only when at least one device exists.
    /// </summary>
    private void StartDetection()
    {
        _axisMovements.Clear();
        _detectionStartTime = DateTime.Now;
        _lastAxisEvaluationTime = DateTime.MinValue;
        _lastDetectedAxisKey = string.Empty;
        // Set detection status separately - don't overwrite InstructionText
        DetectionStatus = "";
        DetectionProgressStatus = _localizationService["DetectionInProgress"];
        CanProceed = false;
        CanRetryDetection = false;

        // Get all available devices and initialize them
        _detectionDevices = _inputService.GetAvailableDevices();
        LogService.LogInfo($"StartDetection: Found {_detectionDevices.Count} devices");

        foreach (var device in _detectionDevices)
        {
            LogService.LogInfo($"Initializing device: {device.Name} ({device.Guid})");
            _inputService.InitializeDevice(device.Guid);
            // Initialize dictionary for each device's axes
            _axisMovements[device.Guid] = new Dictionary<string, List<int>>();
        }

        // With no devices the timer is not started; if it was still running from an earlier step,
        // its ticks return early on the empty list.
        if (_detectionDevices.Count == 0)
        {
            DetectionStatus = _localizationService["NoDeviceDetected"];
            DetectionProgressStatus = "";
            CanRetryDetection = true;
            LogService.LogError("No devices found during StartDetection");
            return;
        }

        _detectionTimer?.Start();
    }

    /// <summary>
    /// Each tick appends one reading per axis for every device, refreshes the elapsed-time text
    /// until a result is shown, and at most every 500 ms after a 0.5 s warm-up asks DetectAxis to
    /// rescore the windows.
    /// </summary>
    private void DetectionTimer_Tick(object? sender, EventArgs e)
    {
        Dictionary<string, int>? allValues = null;
        try
        {
            if (_detectionDevices == null || _detectionDevices.Count == 0)
                return;

            // Poll all devices for all axes
            foreach (var device in _detectionDevices)
            {
                // Devices missing from the dictionary get an entry so the indexing below cannot
                // fail.
                if (!_axisMovements.ContainsKey(device.Guid))
                    _axisMovements[device.Guid] = new Dictionary<string, List<int>>();

                // A failed read skips that device for this tick only.
                if (_inputService.TryReadAllAxes(device.Guid, out allValues))
                {
                    foreach (var axisValue in allValues)
                    {
                        string axisName = axisValue.Key;
                        int currentValue = axisValue.Value;

                        // Track movement - record every change
                        if (!_axisMovements[device.Guid].ContainsKey(axisName))
                        {
                            _axisMovements[device.Guid][axisName] = new List<int>();
                        }

                        var movementSamples = _axisMovements[device.Guid][axisName];
                        movementSamples.Add(currentValue);
                        // Drops the oldest sample so each list never holds more than 120 readings.
                        if (movementSamples.Count > MaxDetectionSamplesPerAxis)
                            movementSamples.RemoveAt(0);
                    }
                }
            }

            // Update detection progress status with elapsed time (separate from InstructionText)
            var elapsedSeconds = (DateTime.Now - _detectionStartTime).TotalSeconds;
            // Keeps the elapsed-time text updating until an axis is detected and its status is
            // shown.
            if (!CanProceed || string.IsNullOrWhiteSpace(DetectionStatus))
            {
                DetectionProgressStatus = _localizationService["DetectionInProgressWithTime", elapsedSeconds.ToString("F1")];
            }

            // Evaluate movement every 0.5s, but only after user had 0.5s to press axes
            if (elapsedSeconds < 0.5)
                return;

            // Example: after an evaluation at 1.2 s, ticks up to about 1.65 s return here and the
            // next evaluation runs at about 1.7 s.
            if ((DateTime.Now - _lastAxisEvaluationTime).TotalMilliseconds < 500)
                return;

            DetectAxis();
            _lastAxisEvaluationTime = DateTime.Now;
        }
        catch (Exception ex)
        {
            LogService.LogError("Exception in DetectionTimer_Tick", ex);
        }
    }

    /// <summary>
    /// Scores every sampled axis over its current window and keeps the highest; the movement
    /// threshold and the boosts depend on the step and the device name, and the winner is written
    /// into the role field for the step.
    /// </summary>
    private void DetectAxis()
    {
        DetectedAxis? detectedAxis = null;
        int topScoreFound = Int32.MinValue;

        // Find axis with highest movement across all devices
        foreach (var devicePair in _axisMovements)
        {
            foreach (var axisPair in devicePair.Value)
            {
                // At 50 ms per tick this needs about half a second of readings.
                if (axisPair.Value.Count < 10) // Need at least 10 samples
                    continue;

                // Check if this axis is relevant for the current calibration step
                if (!IsAxisRelevantForCurrentStep(axisPair.Key))
                    continue;

                int minValue = axisPair.Value.Min();
                int maxValue = axisPair.Value.Max();
                int totalMovement = maxValue - minValue;

                // Reject axes that are typically stuck at an extreme (common on Xbox pedalbox RT axis).
                if (IsLikelyStuckExtremeAxis(minValue, maxValue))
                    continue;

                // Default rule: steering and pedal axes need at least 500 units of total movement,
                // auxiliary axes at least 50 units
                int requiredMovement = CurrentStep >= CalibrationStep.DetectingAux1 ? 50 : 500;

                // For pedal detection (throttle/brake), allow lower threshold for detected pedal devices
                // Fanatec pedals especially may have lower Min/Max range
                var device = _detectionDevices!.FirstOrDefault(d => d.Guid == devicePair.Key);
                // Device names are matched per axis; a device missing from the list gives a null
                // name, which every IsLikely check rejects.
                bool isPedalDevice = IsLikelyPedalDevice(device?.Name);
                if ((CurrentStep == CalibrationStep.DetectingThrottle ||
                     CurrentStep == CalibrationStep.DetectingBrake) && isPedalDevice)
                {
                    requiredMovement = 80;
                }

                // For steering detection, prefer wheel-like devices and use lower threshold
                bool isSteeringStep = CurrentStep == CalibrationStep.DetectingSteering;
                bool isSteeringDevice = IsLikelySteeringDevice(device?.Name);
                if (isSteeringStep && isSteeringDevice)
                {
                    // Wheel rotation range is often smaller in normalized range for some devices.
                    requiredMovement = 80;
                }

                // Example: on a throttle step a pedal-named device needs 80 units and any other
                // device 500; on an auxiliary step every device needs 50.
                if (totalMovement < requiredMovement)
                    continue;

                // Score for detection
                int movementScore = Math.Max(totalMovement, 1);

                // Apply role-specific boost only for device classes used in that axis role.
                if (CurrentStep == CalibrationStep.DetectingSteering && IsLikelySteeringDevice(device?.Name))
                    movementScore += 10000;

                // The boost of 10000 exceeds any plain 0–65535 movement, so a device of the
                // matching class outranks every other qualifying device.
                if ((CurrentStep == CalibrationStep.DetectingThrottle || CurrentStep == CalibrationStep.DetectingBrake) &&
                    IsLikelyPedalDevice(device?.Name))
                    movementScore += 10000;

                // For brake in 3-in-1 controllers, avoid picking the exact same axis already selected as throttle.
                if (CurrentStep == CalibrationStep.DetectingBrake && _throttleAxis != null)
                {
                    // Example: a pedal axis already chosen as throttle moving 3000 units scores
                    // 3000 + 10000 − 8000 = 5000, so another pedal axis moving only 600 (score
                    // 10600) wins for brake; RotationY on a controller-named device skips the
                    // penalty.
                    bool isSameAsThrottle = _throttleAxis.DeviceGuid == devicePair.Key &&
                                            _throttleAxis.AxisName == axisPair.Key;
                    bool isSharedXboxTriggerAxis = isSameAsThrottle &&
                                                   axisPair.Key == "RotationY" &&
                                                   IsLikelyXboxDevice(device?.Name);
                    if (isSameAsThrottle && !isSharedXboxTriggerAxis)
                        movementScore -= 8000;
                }

                // Strict comparison keeps the first axis found on a tie, in dictionary enumeration
                // order; any score, even a negative one, beats the Int32.MinValue start.
                if (movementScore > topScoreFound)
                {
                    topScoreFound = movementScore;
                    // Min and Max here are the window range, later replaced by the values the user
                    // confirms.
                    detectedAxis = new DetectedAxis
                    {
                        DeviceGuid = devicePair.Key,
                        DeviceName = device?.Name ?? "Unknown",
                        AxisName = axisPair.Key,
                        MinValue = minValue,
                        MaxValue = maxValue
                    };
                }
            }
        }

        if (detectedAxis != null)
        {
            // Detection is rerun every half second, so the log line is written only when the
            // winning device and axis change.
            string axisKey = detectedAxis.DeviceGuid + "|" + detectedAxis.AxisName;
            if (!string.Equals(_lastDetectedAxisKey, axisKey, StringComparison.Ordinal))
            {
                LogService.LogInfo($"Axis detected: Device={detectedAxis.DeviceName}, Axis={detectedAxis.AxisName}, Score={topScoreFound}");
                _lastDetectedAxisKey = axisKey;
            }
            // The newest window sample seeds the live value, or 32767 if none exists.
            int currentLiveValue = GetLatestAxisValue(detectedAxis.DeviceGuid, detectedAxis.AxisName);

            // Each main step overwrites its role field on every evaluation, so the chosen axis can
            // change while the user keeps moving controls.
            switch (CurrentStep)
            {
                case CalibrationStep.DetectingSteering:
                    _steeringAxis = detectedAxis;
                    SteeringRawValue = currentLiveValue;
                    DetectionStatus = _localizationService["SteeringDetected", detectedAxis.DeviceName, detectedAxis.AxisName];
                    DetectionProgressStatus = "";
                    break;
                case CalibrationStep.DetectingThrottle:
                    _throttleAxis = detectedAxis;
                    ThrottleRawValue = currentLiveValue;
                    DetectionStatus = _localizationService["ThrottleDetected", detectedAxis.DeviceName, detectedAxis.AxisName];
                    DetectionProgressStatus = "";
                    break;
                case CalibrationStep.DetectingBrake:
                    _brakeAxis = detectedAxis;
                    BrakeRawValue = currentLiveValue;
                    DetectionStatus = _localizationService["BrakeDetected", detectedAxis.DeviceName, detectedAxis.AxisName];
                    DetectionProgressStatus = "";
                    break;
                case CalibrationStep.DetectingAux1:
                case CalibrationStep.DetectingAux2:
                case CalibrationStep.DetectingAux3:
                case CalibrationStep.DetectingAux4:
                case CalibrationStep.DetectingAux5:
                case CalibrationStep.DetectingAux6:
                    var auxNum = CurrentStep - CalibrationStep.DetectingAux1 + 1;
                    DetectionStatus = _localizationService["AuxiliaryAxisDetected", auxNum.ToString(), detectedAxis.DeviceName, detectedAxis.AxisName];
                    DetectionProgressStatus = "";
                    break;
            }

            // Auto-proceed immediately after detection
            CanProceed = true;
            CanRetryDetection = false;
        }
        else
        {
            // CanProceed drops again once the window stops showing enough movement, e.g. after
            // about 6 s of holding still, but the role field keeps the last winner.
            CanProceed = false;

            // Show "no movement detected" status and allow retry after timeout
            var elapsed = (DateTime.Now - _detectionStartTime).TotalSeconds;
            // Before 3 s the user sees only the progress timer; after that the retry option
            // appears.
            if (elapsed >= 3)
            {
                DetectionStatus = _localizationService["NoMovementDetected"];
                DetectionProgressStatus = "";
                CanRetryDetection = true;
            }
        }
    }

    /// <summary>
    /// Returns the newest stored sample for the axis, or the 0–65535 midpoint 32767 when the device
    /// or axis has none.
    /// </summary>
    private int GetLatestAxisValue(string deviceGuid, string axisName)
    {
        if (_axisMovements.TryGetValue(deviceGuid, out var deviceAxes) &&
            deviceAxes.TryGetValue(axisName, out var samples) &&
            samples.Count > 0)
        {
            return samples[^1];
        }

        return 32767;
    }

    /// <summary>
    /// Needs the Min and Max set by CalculateSteeringCalibration; a zero angle or range keeps the
    /// previous coefficient. Example: centre 32000, 90° reading 42000, Min 10000, Max 54000: angle
    /// 10000, half-range 22000, fraction 0.4545, coefficient 90 / 204.5 ≈ 0.44.
    /// </summary>
    private void CalculateVisualAngleCoefficient()
    {
        // Calculate the coefficient between physical and visual angles
        var physicalAngle = Math.Abs(_steering90Value - _steeringCenterValue);
        var maxRange = _steeringAxis!.MaxValue - _steeringAxis.MinValue;
        if (physicalAngle > 0 && maxRange > 0)
        {
            // Fraction = physical angle / (max range / 2) is the part of half-range that 90 degrees
            // covers. UpdateSteeringVisual shows the live half-range fraction × 450 × coefficient,
            // so 90 / (450 × Fraction) shows a real 90° as 90° (1.0 on a 900° wheel).
            _visualAngleCoefficient = 90.0 / (450.0 * physicalAngle / (maxRange / 2.0));
        }
    }

    /// <summary>
    /// Orders the two locks into Min and Max and marks the axis inverted when the left lock reads
    /// higher; left 60000 and right 4000 give Min 4000, Max 60000, inverted.
    /// </summary>
    private void CalculateSteeringCalibration()
    {
        // Calculate the calibration for steering from the captured left and right extremes
        _steeringAxis!.MinValue = Math.Min(_steeringLeftMaxValue, _steeringRightMaxValue);
        _steeringAxis.MaxValue = Math.Max(_steeringLeftMaxValue, _steeringRightMaxValue);
        _steeringAxis.CenterValue = _steeringCenterValue;
        _steeringAxis.Inverted = _steeringLeftMaxValue > _steeringRightMaxValue; // If left value is larger, axis is inverted
    }

    /// <summary>
    /// Stops every other timer first, so only steering reads run while it is active; each 20 ms
    /// tick reads the axis and refreshes both bars and the wheel angle.
    /// </summary>
    private void StartSteeringPolling()
    {
        StopAllPolling();

        _steeringPollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _steeringPollingTimer.Tick += (s, e) =>
        {
            try
            {
                if (_steeringAxis != null)
                {
                    SteeringRawValue = _inputService.ReadAxis(_steeringAxis.DeviceGuid, _steeringAxis.AxisName);
                    UpdateSteeringVisual();
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("Exception in steering polling", ex);
                // A failing read stops this timer, and it stays stopped until the next start.
                _steeringPollingTimer?.Stop();
            }
        };
        _steeringPollingTimer.Start();
    }

    /// <summary>
    /// Drops the reference so the next start builds a new timer; StopAllPolling only stops it.
    /// </summary>
    private void StopSteeringPolling()
    {
        _steeringPollingTimer?.Stop();
        _steeringPollingTimer = null;
    }

    /// <summary>
    /// Example: with coefficient 0.44 and a calibrated 45.45%, the angle is 0.4545 × 450 × 0.44 ≈
    /// 90°.
    /// </summary>
    private void UpdateSteeringVisual()
    {
        if (_steeringAxis == null)
            return;

        UpdateSteeringAxisVisuals();

        // Calculate visual angle based on calibrated value and coefficient
        var normalized = SteeringCalibratedPercent / 100.0;
        // Apply the visual angle coefficient to the displayed wheel angle
        SteeringVisualAngle = normalized * 450.0 * _visualAngleCoefficient;
    }

    /// <summary>
    /// Raw percent is measured around the fixed 0–65535 midpoint; calibrated percent is measured
    /// around the captured centre, using the span to Max above it and to Min below it, so each side
    /// reaches ±100 at its own lock.
    /// </summary>
    private void UpdateSteeringAxisVisuals()
    {
        // Example: raw 0 gives −100 and raw 65535 gives 100.
        SteeringRawPercent = Math.Clamp((SteeringRawValue - 32767.5) / 32767.5 * 100.0, -100.0, 100.0);

        if (_steeringAxis == null)
        {
            SteeringCalibratedPercent = 0;
            return;
        }

        // A stored centre of 0 counts as unset: the capture field is preferred, then the axis
        // centre, then 32767.
        var centerValue = _steeringCenterValue != 0
            ? _steeringCenterValue
            : (_steeringAxis.CenterValue != 0 ? _steeringAxis.CenterValue : 32767);

        var minValue = _steeringAxis.MinValue;
        var maxValue = _steeringAxis.MaxValue;
        // An empty or reversed range shows 0 instead of being used as a divisor.
        if (maxValue <= minValue)
        {
            SteeringCalibratedPercent = 0;
            return;
        }

        // Example: centre 32000, Min 10000, Max 54000: raw 43000 uses range 22000 and gives 50%,
        // raw 21000 gives −50%; Math.Max keeps the divisor at least 1.
        var range = SteeringRawValue >= centerValue
            ? Math.Max(1, maxValue - centerValue)
            : Math.Max(1, centerValue - minValue);

        var rawPercent = ((SteeringRawValue - centerValue) / (double)range) * 100.0;
        if (_steeringAxis.Inverted)
            rawPercent = -rawPercent;

        SteeringCalibratedPercent = Math.Clamp(rawPercent, -100.0, 100.0);
    }

    /// <summary>
    /// Same pattern as steering polling, for the throttle axis and its bar.
    /// </summary>
    private void StartThrottlePolling()
    {
        StopAllPolling();

        _throttlePollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _throttlePollingTimer.Tick += (s, e) =>
        {
            try
            {
                if (_throttleAxis != null)
                {
                    ThrottleRawValue = _inputService.ReadAxis(_throttleAxis.DeviceGuid, _throttleAxis.AxisName);
                    UpdateThrottleVisual();
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("Exception in throttle polling", ex);
                _throttlePollingTimer?.Stop();
            }
        };
        _throttlePollingTimer.Start();
    }

    private void StopThrottlePolling()
    {
        _throttlePollingTimer?.Stop();
        _throttlePollingTimer = null;
    }

    /// <summary>
    /// Skips only equal Min and Max; either order works, e.g. Min 60000, Max 1000 and raw 30500
    /// give −29500 / −59000 = 50%.
    /// </summary>
    private void UpdateThrottleVisual()
    {
        if (_throttleAxis == null || _throttleAxis.MaxValue == _throttleAxis.MinValue)
            return;

        double normalized = (double)(ThrottleRawValue - _throttleAxis.MinValue) /
                          (_throttleAxis.MaxValue - _throttleAxis.MinValue);
        ThrottleVisualPosition = Math.Clamp(normalized * 100.0, 0, 100);
    }

    /// <summary>
    /// Same pattern as steering polling, for the brake axis and its bar.
    /// </summary>
    private void StartBrakePolling()
    {
        StopAllPolling();

        _brakePollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _brakePollingTimer.Tick += (s, e) =>
        {
            try
            {
                if (_brakeAxis != null)
                {
                    BrakeRawValue = _inputService.ReadAxis(_brakeAxis.DeviceGuid, _brakeAxis.AxisName);
                    UpdateBrakeVisual();
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("Exception in brake polling", ex);
                _brakePollingTimer?.Stop();
            }
        };
        _brakePollingTimer.Start();
    }

    private void StopBrakePolling()
    {
        _brakePollingTimer?.Stop();
        _brakePollingTimer = null;
    }

    /// <summary>
    /// Stops every timer without releasing it; the detection timer is restarted later, while the
    /// other timers are rebuilt by their start methods.
    /// </summary>
    private void StopAllPolling()
    {
        _detectionTimer?.Stop();
        _steeringPollingTimer?.Stop();
        _throttlePollingTimer?.Stop();
        _brakePollingTimer?.Stop();
        _buttonDetectionTimer?.Stop();
    }

    #region Shift Button Detection

    /// <summary>
    /// Clears earlier captures, records buttons 0–31 on every device as a baseline so buttons
    /// already held do not count, and starts a 50 ms edge-watching timer.
    /// </summary>
    private void StartShiftButtonDetection()
    {
        _buttonStates.Clear();
        _shiftUpButton = null;
        _shiftDownButton = null;
        _waitingForShiftUp = true;

        // Get all devices and initialize button states for each
        _detectionDevices = _inputService.GetAvailableDevices();
        foreach (var device in _detectionDevices)
        {
            _inputService.InitializeDevice(device.Guid);
            _buttonStates[device.Guid] = new Dictionary<int, bool>();

            // Initialize button states by checking all buttons (0-31)
            for (int i = 0; i < 32; i++)
            {
                try
                {
                    // An index whose read throws gets no entry and is never watched by the tick.
                    _buttonStates[device.Guid][i] = _inputService.ReadButton(device.Guid, i);
                }
                catch
                {
                    // Ignore errors for non-existent buttons
                }
            }
        }

        _buttonDetectionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _buttonDetectionTimer.Tick += ShiftButtonDetectionTimer_Tick;
        _buttonDetectionTimer.Start();
    }

    /// <summary>
    /// Compares each button's current read with the stored state, hands only false-to-true
    /// transitions to HandleShiftButtonPress, then stores the new state.
    /// </summary>
    private void ShiftButtonDetectionTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            foreach (var device in _detectionDevices!)
            {
                // Check all buttons (0-31 for most controllers)
                for (int i = 0; i < 32; i++)
                {
                    try
                    {
                        bool buttonState = _inputService.ReadButton(device.Guid, i);

                        // Check if button was just pressed (changed from false to true)
                        if (_buttonStates[device.Guid].ContainsKey(i))
                        {
                            if (!_buttonStates[device.Guid][i] && buttonState)
                            {
                                // Button was just pressed!
                                var deviceInfo = _detectionDevices!.FirstOrDefault(d => d.Guid == device.Guid);
                                string deviceName = deviceInfo?.Name ?? "Unknown";

                                HandleShiftButtonPress(device.Guid, i, deviceName);
                            }

                            _buttonStates[device.Guid][i] = buttonState;
                        }
                    }
                    catch
                    {
                        // Ignore errors for non-existent buttons
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogService.LogError("Exception in ShiftButtonDetectionTimer_Tick", ex);
        }
    }

    /// <summary>
    /// The first press becomes shift up; later presses become shift down unless they repeat the
    /// shift-up button, which shows an error and keeps waiting. The flag is not reset, so a press
    /// after shift down replaces it.
    /// </summary>
    private void HandleShiftButtonPress(string deviceGuid, int buttonIndex, string deviceName)
    {
        if (_waitingForShiftUp)
        {
            // Capture shift up button
            _shiftUpButton = new ButtonConfig
            {
                DeviceGuid = deviceGuid,
                ButtonIndex = buttonIndex
            };
            DetectionStatus = _localizationService["CalibrationShiftUpConfiguredMessage", deviceName, buttonIndex.ToString()];
            DetectionProgressStatus = "";
            InstructionText = _localizationService["CalibrationShiftButtonsWaitingDownMessage"];
            _waitingForShiftUp = false;

            LogService.LogInfo($"Shift up button configured: Device={deviceName}, Button={buttonIndex}");
        }
        else
        {
            // Capture shift down button
            if (_shiftUpButton != null &&
                _shiftUpButton.DeviceGuid == deviceGuid &&
                _shiftUpButton.ButtonIndex == buttonIndex)
            {
                // Same button as shift up - error
                DetectionStatus = _localizationService["CalibrationShiftButtonsSameButtonError"];
                DetectionProgressStatus = "";
                CanRestartShiftButtons = true;
                return;
            }

            _shiftDownButton = new ButtonConfig
            {
                DeviceGuid = deviceGuid,
                ButtonIndex = buttonIndex
            };
            DetectionStatus = _localizationService["CalibrationShiftDownConfiguredMessage", deviceName, buttonIndex.ToString()];
            DetectionProgressStatus = "";
            InstructionText = _localizationService["CalibrationShiftButtonsCompletedMessage"];
            CanProceed = true;
            CanSkipShiftButtons = false;
            CanRestartShiftButtons = true;

            LogService.LogInfo($"Shift down button configured: Device={deviceName}, Button={buttonIndex}");
        }
    }

    /// <summary>
    /// Stops and drops the button timer; the captured buttons are kept.
    /// </summary>
    private void StopShiftButtonDetection()
    {
        _buttonDetectionTimer?.Stop();
        _buttonDetectionTimer = null;
    }

    #endregion

    /// <summary>
    /// Same mapping as UpdateThrottleVisual, for the brake.
    /// </summary>
    private void UpdateBrakeVisual()
    {
        if (_brakeAxis == null || _brakeAxis.MaxValue == _brakeAxis.MinValue)
            return;

        double normalized = (double)(BrakeRawValue - _brakeAxis.MinValue) /
                          (_brakeAxis.MaxValue - _brakeAxis.MinValue);
        BrakeVisualPosition = Math.Clamp(normalized * 100.0, 0, 100);
    }

    /// <summary>
    /// Writes every captured role into the current input profile, saves the configuration and moves
    /// to Complete.
    /// </summary>
    private void FinishCalibration()
    {
        _detectionTimer?.Stop();

        // Save detected axes to config
        SaveAxisConfig(_steeringAxis, "Steering");
        // Throttle must be written to the profile before brake, because SaveAxisConfig's brake
        // case reads the profile's throttle entry.
        SaveAxisConfig(_throttleAxis, "Throttle");
        SaveAxisConfig(_brakeAxis, "Brake");

        // Save shift buttons if configured
        SaveShiftButtonsConfig();

        // Persist configuration to disk
        _configService.Save();

        CurrentStep = CalibrationStep.Complete;
        InstructionText = _localizationService["CalibrationCompletedMessage"];
        DetectionStatus = "";
        DetectionProgressStatus = "";
        LogService.LogInfo("Calibration completed successfully.");
    }

    private void SaveShiftButtonsConfig()
    {
        // Only non-null buttons that pass IsValid replace the profile's entries; otherwise the old
        // ones remain.
        if (_shiftUpButton != null && _shiftUpButton.IsValid())
        {
            _appConfig.CurrentInputProfile.ShiftUpButton = _shiftUpButton;
            LogService.LogInfo($"Saved ShiftUpButton: Device={_shiftUpButton.DeviceGuid}, Button={_shiftUpButton.ButtonIndex}");
        }

        if (_shiftDownButton != null && _shiftDownButton.IsValid())
        {
            _appConfig.CurrentInputProfile.ShiftDownButton = _shiftDownButton;
            LogService.LogInfo($"Saved ShiftDownButton: Device={_shiftDownButton.DeviceGuid}, Button={_shiftDownButton.ButtonIndex}");
        }
    }

    /// <summary>
    /// Builds a new AxisConfig from the working axis, applies the shared trigger-axis cases, and
    /// replaces the profile entry picked by role name; a null axis leaves the profile untouched.
    /// The controller name test below is case-sensitive, unlike IsLikelyXboxDevice.
    /// </summary>
    private void SaveAxisConfig(DetectedAxis? axis, string name)
    {
        if (axis == null)
            return;

        var axisConfig = new AxisConfig
        {
            Name = name,
            DeviceGuid = axis.DeviceGuid,
            AxisName = axis.AxisName,
            Min = axis.MinValue,
            Max = axis.MaxValue,
            // Throttle and brake detection capture no centre (0), so they keep the default.
            Center = axis.CenterValue != 0 ? axis.CenterValue : 32767,
            Invert = axis.Inverted
        };

        // Check if this is an Xbox controller with Triggers
        bool isXboxController = !string.IsNullOrEmpty(axis.DeviceName) &&
                                (axis.DeviceName!.Contains("Xbox") || axis.DeviceName.Contains("Controller"));

        // XboxTrigger typically uses RotationY as combined Trigger axis
        if (isXboxController && name == "Throttle" && axis.AxisName == "RotationY")
        {
            // A throttle on RotationY keeps its own Min and Max and is marked as the upper half of
            // the axis.
            axisConfig.AxisType = AxisType.XboxTrigger;
            axisConfig.IsUpper = true; // Upper half of axis
            LogService.LogInfo("XboxTrigger detected for Throttle on RotationY axis");
        }
        else if (isXboxController && name == "Brake" && axis.AxisName == "RotationY" &&
                 _appConfig.CurrentInputProfile.ThrottleAxis.AxisName == "RotationY" &&
                 _appConfig.CurrentInputProfile.ThrottleAxis.AxisType == AxisType.XboxTrigger)
        {
            // Brake uses the same RotationY axis as Throttle but lower half
            axisConfig.AxisType = AxisType.XboxTrigger;
            // The brake copies the profile's throttle device, Min and Max, just written by
            // FinishCalibration, and takes the lower half.
            axisConfig.IsUpper = false; // Lower half of axis
            // Use the same device and axis name as Throttle
            axisConfig.DeviceGuid = _appConfig.CurrentInputProfile.ThrottleAxis.DeviceGuid;
            axisConfig.AxisName = "RotationY";
            axisConfig.Min = _appConfig.CurrentInputProfile.ThrottleAxis.Min; // Use same Min value
            axisConfig.Max = _appConfig.CurrentInputProfile.ThrottleAxis.Max; // Use same Max value
            LogService.LogInfo("XboxTrigger detected for Brake - using shared RotationY axis with Throttle");
        }

        // Any other name builds the config but stores nothing.
        if (name == "Steering")
            _appConfig.CurrentInputProfile.SteeringAxis = axisConfig;
        else if (name == "Throttle")
            _appConfig.CurrentInputProfile.ThrottleAxis = axisConfig;
        else if (name == "Brake")
            _appConfig.CurrentInputProfile.BrakeAxis = axisConfig;

        LogService.LogInfo($"Saved {name}: Device={axis.DeviceName}, Axis={axis.AxisName}, Min={axis.MinValue}, Max={axis.MaxValue}, Type={axisConfig.AxisType}, IsUpper={axisConfig.IsUpper}, Inverted={axis.Inverted}");
    }

    /// <summary>
    /// Stops every timer that is set; the timers and their handlers stay referenced.
    /// </summary>
    public void Dispose()
    {
        StopAllPolling();
    }
}
