/*
 * Runs a step-by-step wizard that calibrates a buggy's steering and throttle over an ELRS link.
 * The user confirms safety, the view model connects, and a 20 ms timer reads the configured input
 * axes, converts them to PWM values in the 172–1811 range, sends them as channels and keeps the
 * last ten readings per axis. Each Next press averages those readings into the value for the
 * current step, and each group is checked for order after its last capture. Keep reuses values
 * loaded at construction. Finishing copies everything into the config, saves it and stops reading,
 * while flagging that Dispose must leave the connection open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.Views;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class BuggyCalibrationViewModel : ObservableObject, IDisposable
    {
        private readonly DirectInputService _inputService;
        private readonly AppConfig _appConfig;
        private readonly ConfigService _configService;
        private readonly ElrsService _elrsService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Created in the constructor but started only by ConfirmSafety or by stepping back from
        /// Complete; CancelSafety, FinishCalibration and Dispose stop it.
        /// </summary>
        private DispatcherTimer? _readInputTimer;
        /// <summary>
        /// Number of recent ticks averaged per capture; at the 20 ms tick interval, ten samples
        /// cover roughly the last 200 ms of input.
        /// </summary>
        private const int StableSampleWindow = 10;
        /// <summary>
        /// PWM range and midpoint used for every channel value this class produces; the Keep check
        /// also treats saved values outside 172..1811 as unusable.
        /// </summary>
        private const int ElrsPwmMin = 172;
        private const int ElrsPwmMax = 1811;
        private const int ElrsPwmNeutral = 992;
        /// <summary>
        /// Snapshot of whether a calibration existed when the wizard opened; the Keep button is
        /// offered only when this is true.
        /// </summary>
        private readonly bool _hasExistingBuggyCalibration;
        /// <summary>
        /// Values loaded from the config at construction; KeepCurrentStep restores these, so Keep
        /// never reuses a value captured earlier in this session.
        /// </summary>
        private readonly int _initialSteeringCenter;
        private readonly int _initialSteeringMinLeft;
        private readonly int _initialSteeringMaxRight;
        private readonly int _initialThrottleNeutral;
        private readonly int _initialThrottleMin;
        private readonly int _initialThrottleMax;
        /// <summary>
        /// Rolling windows of the newest raw PWM readings, filled by the timer and averaged by
        /// CaptureStableValue; RestartCalibration empties them.
        /// </summary>
        private readonly Queue<int> _recentSteeringRawSamples = new();
        private readonly Queue<int> _recentThrottleRawSamples = new();

        /// <summary>
        /// Invoked by NextStep on the Complete step and by Cancel; nothing happens if the view has
        /// not set it.
        /// </summary>
        public Action? CloseAction { get; set; }

        [ObservableProperty]
        private double _steeringLiveValue;

        [ObservableProperty]
        private int _steeringRawValue = ElrsPwmNeutral;

        /// <summary>
        /// The 1500/1200/1800 defaults here are replaced by the constructor with the saved
        /// configuration values, as are the throttle defaults below.
        /// </summary>
        [ObservableProperty]
        private int _steeringCenter = 1500;

        [ObservableProperty]
        private int _steeringMinLeft = 1200;

        [ObservableProperty]
        private int _steeringMaxRight = 1800;

        [ObservableProperty]
        private double _throttleLiveValue;

        /// <summary>
        /// Stays 0 until the first timer tick; after that each tick keeps it within 172..1811.
        /// </summary>
        [ObservableProperty]
        private int _throttleRawValue;

        [ObservableProperty]
        private int _throttleNeutral = ElrsPwmNeutral;

        [ObservableProperty]
        private int _throttleMin = ElrsPwmMin;

        [ObservableProperty]
        private int _throttleMax = ElrsPwmMax;

        [ObservableProperty]
        private bool _invertSteering;

        [ObservableProperty]
        private bool _invertThrottle;

        [ObservableProperty]
        private int _maxPowerPercentage = 100;

        [ObservableProperty]
        private string _instructionText = string.Empty;

        /// <summary>
        /// ShowKeepButton depends on this flag, so the generated setter also notifies that
        /// property.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowKeepButton))]
        private bool _canKeepCurrentStep;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNextButton), nameof(ShowKeepButton))]
        private bool _showRestartButton;

        /// <summary>
        /// Every derived visibility, title and button text depends on the step, so a step change
        /// raises change notifications for all of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowSteeringControls), nameof(ShowThrottleControls), nameof(ShowSafetyButtons), nameof(ShowNextButton), nameof(ShowKeepButton), nameof(CanGoBack), nameof(NextButtonText), nameof(CurrentScreenTitle))]
        private BuggyCalibrationStep _currentStep;

        /// <summary>
        /// Set only by FinishCalibration and never cleared; tells Dispose to leave the ELRS
        /// connection open.
        /// </summary>
        private bool _keepConnectionOpen;

        /// <summary>
        /// Step that RestartCalibration returns to; each validator sets it to the first step of the
        /// group that failed.
        /// </summary>
        private BuggyCalibrationStep _restartTargetStep = BuggyCalibrationStep.SteeringCenter;

        public bool ShowSteeringControls => CurrentStep switch
        {
            BuggyCalibrationStep.SteeringCenter => true,
            BuggyCalibrationStep.SteeringMinLeft => true,
            BuggyCalibrationStep.SteeringMaxRight => true,
            _ => false
        };

        public bool ShowThrottleControls => CurrentStep switch
        {
            BuggyCalibrationStep.ThrottleNeutral => true,
            BuggyCalibrationStep.ThrottleMax => true,
            BuggyCalibrationStep.ThrottleMin => true,
            _ => false
        };

        /// <summary>
        /// Relies on the enum order placing Welcome first, so every later step can go back.
        /// </summary>
        public bool CanGoBack => CurrentStep > BuggyCalibrationStep.Welcome;

        public string NextButtonText => CurrentStep == BuggyCalibrationStep.Complete
            ? _localizationService["Close"]
            : _localizationService["Next"];

        public bool ShowSafetyButtons => CurrentStep == BuggyCalibrationStep.SafetyConfirmation;

        /// <summary>
        /// Hidden on the safety screen, which has its own confirm and cancel buttons, and while a
        /// validation failure waits for a restart.
        /// </summary>
        public bool ShowNextButton => CurrentStep != BuggyCalibrationStep.SafetyConfirmation && !ShowRestartButton;

        public bool ShowKeepButton => CurrentStep != BuggyCalibrationStep.SafetyConfirmation && !ShowRestartButton && CanKeepCurrentStep;

        public LocalizationService LocalizationService => _localizationService;

        public bool SwapSteeringThrottle
        {
            // Read straight from the config on every tick, so a change affects channel order from
            // the next send onward.
            get => _appConfig.BuggyCalibration.SwapSteeringThrottle;
            set
            {
                // Saves and notifies only on a real change, so setting the same value again does
                // not call Save.
                if (_appConfig.BuggyCalibration.SwapSteeringThrottle != value)
                {
                    _appConfig.BuggyCalibration.SwapSteeringThrottle = value;
                    _configService.Save();
                    OnPropertyChanged(nameof(SwapSteeringThrottle));
                }
            }
        }

        /// <summary>
        /// Any step without a title key yields an empty title.
        /// </summary>
        public string CurrentScreenTitle => CurrentStep switch
        {
            BuggyCalibrationStep.Welcome => _localizationService["BuggyCalibrationScreenTitle_Welcome"],
            BuggyCalibrationStep.SafetyConfirmation => _localizationService["BuggyCalibrationScreenTitle_SafetyConfirmation"],
            BuggyCalibrationStep.SteeringCenter => _localizationService["BuggyCalibrationScreenTitle_SteeringCenter"],
            BuggyCalibrationStep.SteeringMinLeft => _localizationService["BuggyCalibrationScreenTitle_SteeringMinLeft"],
            BuggyCalibrationStep.SteeringMaxRight => _localizationService["BuggyCalibrationScreenTitle_SteeringMaxRight"],
            BuggyCalibrationStep.ThrottleNeutral => _localizationService["BuggyCalibrationScreenTitle_ThrottleNeutral"],
            BuggyCalibrationStep.ThrottleMax => _localizationService["BuggyCalibrationScreenTitle_ThrottleMax"],
            BuggyCalibrationStep.ThrottleMin => _localizationService["BuggyCalibrationScreenTitle_ThrottleMin"],
            BuggyCalibrationStep.Complete => _localizationService["BuggyCalibrationScreenTitle_Complete"],
            _ => string.Empty
        };

        public BuggyCalibrationViewModel(
            DirectInputService inputService,
            AppConfig appConfig,
            ConfigService configService,
            ElrsService elrsService,
            LocalizationService localizationService)
        {
            _inputService = inputService ?? throw new ArgumentNullException(nameof(inputService));
            _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _elrsService = elrsService ?? throw new ArgumentNullException(nameof(elrsService));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

            // Backing fields are assigned directly, so no change notifications and no
            // OnInvert...Changing hooks fire while the saved values are loaded.
            _steeringCenter = appConfig.BuggyCalibration.SteeringCenter;
            _steeringMinLeft = appConfig.BuggyCalibration.SteeringMinLeft;
            _steeringMaxRight = appConfig.BuggyCalibration.SteeringMaxRight;
            _invertSteering = appConfig.BuggyCalibration.InvertSteering;
            _throttleNeutral = appConfig.BuggyCalibration.ThrottleNeutral;
            _throttleMin = appConfig.BuggyCalibration.ThrottleMin;
            _throttleMax = appConfig.BuggyCalibration.ThrottleMax;
            _invertThrottle = appConfig.BuggyCalibration.InvertThrottle;
            _maxPowerPercentage = appConfig.CurrentInputProfile.MaxPowerPercentage;
            _hasExistingBuggyCalibration = appConfig.BuggyCalibration.IsCalibrated;
            // Snapshot is taken right after loading, before any capture can change the live
            // properties.
            _initialSteeringCenter = _steeringCenter;
            _initialSteeringMinLeft = _steeringMinLeft;
            _initialSteeringMaxRight = _steeringMaxRight;
            _initialThrottleNeutral = _throttleNeutral;
            _initialThrottleMin = _throttleMin;
            _initialThrottleMax = _throttleMax;

            // Setting the step through the property raises the derived-property notifications
            // before the first instruction is shown.
            CurrentStep = BuggyCalibrationStep.Welcome;
            UpdateInstruction();

            // Removed again in Dispose; otherwise the localization service would keep this view
            // model reachable through the handler.
            _localizationService.CultureChanged += OnCultureChanged;

            // The timer is built here but not started, so no input is read and nothing is sent
            // until ConfirmSafety connects.
            InitializeTimer();
        }

        private void OnCultureChanged(CultureInfo culture)
        {
            OnPropertyChanged(nameof(NextButtonText));
            OnPropertyChanged(nameof(CurrentScreenTitle));
            // While a restart is pending the validation message stays, because UpdateInstruction
            // would replace it and clear ShowRestartButton.
            if (!ShowRestartButton)
                UpdateInstruction();
        }

        private void InitializeTimer()
        {
            _readInputTimer = new DispatcherTimer();
            // Fifty ticks per second; DispatcherTimer raises Tick on the UI thread, so the bound
            // properties can be set directly.
            _readInputTimer.Interval = TimeSpan.FromMilliseconds(20);
            _readInputTimer.Tick += ReadInputTimer_Tick;
        }

        private void StartReadingInput()
        {
            _readInputTimer?.Start();
        }

        private void ReadInputTimer_Tick(object? sender, EventArgs e)
        {
            // Steering is only read when a device is assigned. Otherwise SteeringRawValue keeps
            // its previous value (neutral 992 until a device is read) and no samples are queued. A
            // capture then falls back to that held value.
            if (!string.IsNullOrEmpty(_appConfig.CurrentInputProfile.SteeringAxis.DeviceGuid))
            {
                // Example: a live value of 0.5 with no inversion gives 172 + (int)(0.5 * 1639) =
                // 172 + 819 = 991, because the int cast truncates toward zero.
                SteeringLiveValue = ReadAxis01(_appConfig.CurrentInputProfile.SteeringAxis);
                var steeringSent01 = InvertSteering ? 1.0 - SteeringLiveValue : SteeringLiveValue;
                SteeringRawValue = ElrsPwmMin + (int)(steeringSent01 * (ElrsPwmMax - ElrsPwmMin));
                EnqueueSample(_recentSteeringRawSamples, SteeringRawValue);
            }

            // Throttle and brake are each 0..1, and an unassigned axis reads 0, so the difference
            // runs from -1 (full brake) to +1 (full throttle).
            var throttleAxisValue01 = ReadAxis01(_appConfig.CurrentInputProfile.ThrottleAxis);
            var brakeAxisValue01 = ReadAxis01(_appConfig.CurrentInputProfile.BrakeAxis);
            var throttleNormalized = throttleAxisValue01 - brakeAxisValue01;
            ThrottleLiveValue = throttleNormalized;

            // Forward and reverse use different spans because neutral is not centred: 819 above
            // and 820 below. Example: +0.5 gives 992 + (int)409.5 = 1401, and -1 gives 992 - 820 =
            // 172.
            var forward = throttleNormalized >= 0;
            var throttleDeltaPwm = forward
                ? (ElrsPwmMax - ElrsPwmNeutral) * (throttleNormalized)
                : (ElrsPwmNeutral - ElrsPwmMin) * (throttleNormalized);

            var unclampedThrottleRaw = ElrsPwmNeutral + (int)throttleDeltaPwm;
            ThrottleRawValue = Math.Clamp(unclampedThrottleRaw, ElrsPwmMin, ElrsPwmMax);
            EnqueueSample(_recentThrottleRawSamples, ThrottleRawValue);

            // The first two channels carry steering and throttle in that order unless swapped; on
            // every tick the third is fixed at the minimum and the other five at neutral.
            if (_appConfig.BuggyCalibration.SwapSteeringThrottle)
            {
                _elrsService.SendChannels(ThrottleRawValue, SteeringRawValue, ElrsPwmMin, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral);
            }
            else
            {
                _elrsService.SendChannels(SteeringRawValue, ThrottleRawValue, ElrsPwmMin, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral, ElrsPwmNeutral);
            }
        }

        private double ReadAxis01(AxisConfig axis)
        {
            // An unassigned axis counts as 0 and is not read.
            if (string.IsNullOrEmpty(axis.DeviceGuid))
                return 0;

            try
            {
                // Maps the raw reading linearly from the axis's Min..Max onto 0..1, optionally
                // inverted, then clamps. Example: Min 0, Max 1000 and raw 250 give 0.25, or 0.75
                // with Invert.
                var rawValue = _inputService.ReadAxis(axis.DeviceGuid, axis.AxisName);
                var normalized = (double)(rawValue - axis.Min) / (axis.Max - axis.Min);
                if (axis.Invert)
                    normalized = 1.0 - normalized;

                return Math.Clamp(normalized, 0, 1);
            }
            catch
            {
                // Any read failure yields 0, so the tick still finishes and sends channel values.
                return 0;
            }
        }

        private static void EnqueueSample(Queue<int> samples, int value)
        {
            // Adds the newest value and drops the oldest until at most StableSampleWindow remain,
            // so the queue holds only the latest readings.
            samples.Enqueue(value);

            while (samples.Count > StableSampleWindow)
                samples.Dequeue();
        }

        private static int CaptureStableValue(Queue<int> samples, int fallback)
        {
            // With no samples, for example steering without a device, the caller's current raw
            // value is returned.
            if (samples.Count == 0)
                return fallback;

            // Math.Round defaults to round-half-to-even, so samples 990 and 995 average 992.5 and
            // give 992.
            return (int)Math.Round(samples.Average());
        }

        private bool ValidateSteeringCalibration()
        {
            // Taking the min and max lets left and right be captured in either direction. MinLeft
            // 1700, MaxRight 300 and center 992 pass because 300 < 992 < 1700; a center equal to
            // either limit fails.
            var leftLimit = Math.Min(SteeringMinLeft, SteeringMaxRight);
            var rightLimit = Math.Max(SteeringMinLeft, SteeringMaxRight);

            if (leftLimit >= SteeringCenter || SteeringCenter >= rightLimit)
            {
                // On failure the step stays where it is; ShowRestartButton hides Next and Keep, so
                // RestartCalibration is the only way on.
                InstructionText = _localizationService["BuggyCalibrationValidationSteering"];
                _restartTargetStep = BuggyCalibrationStep.SteeringCenter;
                ShowRestartButton = true;
                return false;
            }

            return true;
        }

        private bool ValidateThrottleCalibration()
        {
            // Same rule for throttle: Min 172, Max 1811 and Neutral 992 pass, while Neutral 172
            // fails.
            var reverseLimit = Math.Min(ThrottleMin, ThrottleMax);
            var forwardLimit = Math.Max(ThrottleMin, ThrottleMax);

            if (reverseLimit >= ThrottleNeutral || ThrottleNeutral >= forwardLimit)
            {
                InstructionText = _localizationService["BuggyCalibrationValidationThrottle"];
                _restartTargetStep = BuggyCalibrationStep.ThrottleNeutral;
                ShowRestartButton = true;
                return false;
            }

            return true;
        }

        [RelayCommand]
        private void ConfirmSafety()
        {
            try
            {
                // Stays on the safety screen with a message when no port is configured.
                if (string.IsNullOrEmpty(_appConfig.ComPort))
                {
                    InstructionText = _localizationService["BuggyCalibrationConnectionPortMissing"];
                    return;
                }

                // A false result from the pre-connect guide cancels silently, keeping the current
                // step and message.
                if (!ElrsConnectGuide.PreConnect(_appConfig))
                    return;

                // Connect runs before the step changes, so if it throws, the catch below shows the
                // failure and the wizard stays on the safety screen.
                _elrsService.Connect(_appConfig.ComPort);
                CurrentStep = BuggyCalibrationStep.SteeringCenter;
                UpdateInstruction();
                StartReadingInput();

                // A true result from the reminder is persisted so the guide is skipped from then
                // on.
                if (ElrsConnectGuide.RxReminder(_appConfig))
                {
                    _appConfig.SkipElrsConnectGuide = true;
                    _configService.Save();
                }
            }
            catch (Exception ex)
            {
                InstructionText = _localizationService["BuggyCalibrationConnectionFailed", _appConfig.ComPort, ex.Message];
            }
        }

        [RelayCommand]
        private void CancelSafety()
        {
            // The timer stops before disconnecting so no tick sends after the link closes;
            // disconnect errors are ignored so the wizard still returns to Welcome.
            _readInputTimer?.Stop();
            try { _elrsService.Disconnect(); } catch { }
            CurrentStep = BuggyCalibrationStep.Welcome;
            UpdateInstruction();
        }

        [RelayCommand]
        private void NextStep()
        {
            // Each capture step stores the averaged recent readings before advancing; Welcome and
            // SafetyConfirmation have no case and simply advance.
            switch (CurrentStep)
            {
                case BuggyCalibrationStep.SteeringCenter:
                    // The queue is not cleared between steps, so the average covers the last ten
                    // ticks whatever the input was doing; holding the position for about 200 ms
                    // before pressing Next gives a steady value.
                    SteeringCenter = CaptureStableValue(_recentSteeringRawSamples, SteeringRawValue);
                    break;
                case BuggyCalibrationStep.SteeringMinLeft:
                    SteeringMinLeft = CaptureStableValue(_recentSteeringRawSamples, SteeringRawValue);
                    break;
                case BuggyCalibrationStep.SteeringMaxRight:
                    // Validation runs only after the last steering value is captured; on failure
                    // the method returns without advancing.
                    SteeringMaxRight = CaptureStableValue(_recentSteeringRawSamples, SteeringRawValue);
                    if (!ValidateSteeringCalibration())
                        return;
                    break;
                case BuggyCalibrationStep.ThrottleNeutral:
                    ThrottleNeutral = CaptureStableValue(_recentThrottleRawSamples, ThrottleRawValue);
                    break;
                case BuggyCalibrationStep.ThrottleMax:
                    ThrottleMax = CaptureStableValue(_recentThrottleRawSamples, ThrottleRawValue);
                    break;
                case BuggyCalibrationStep.ThrottleMin:
                    ThrottleMin = CaptureStableValue(_recentThrottleRawSamples, ThrottleRawValue);
                    if (!ValidateThrottleCalibration())
                        return;
                    // FinishCalibration sets the step to Complete itself, so the generic increment
                    // below is skipped.
                    FinishCalibration();
                    return;
                case BuggyCalibrationStep.Complete:
                    CloseAction?.Invoke();
                    return;
            }

            // Advancing relies on the enum order Welcome, SafetyConfirmation, the three steering
            // steps, the three throttle steps, then Complete.
            if (CurrentStep < BuggyCalibrationStep.Complete)
            {
                CurrentStep++;
                UpdateInstruction();
            }
        }

        [RelayCommand]
        private void PreviousStep()
        {
            // Only the step moves; captured values, sample queues and the connection are left as
            // they are.
            if (CurrentStep > BuggyCalibrationStep.Welcome)
            {
                // FinishCalibration stopped input reading; going back to redo a capture needs it
                // live again.
                if (CurrentStep == BuggyCalibrationStep.Complete)
                    StartReadingInput();
                CurrentStep--;
                UpdateInstruction();
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closes without calling Save or FinishCalibration; only the invert flags, which the
            // change hooks write straight into the config object, remain changed there.
            CloseAction?.Invoke();
        }

        [RelayCommand]
        private void RestartCalibration()
        {
            // Clearing the windows keeps readings from the failed attempt out of the next
            // capture's average.
            _recentSteeringRawSamples.Clear();
            _recentThrottleRawSamples.Clear();
            ShowRestartButton = false;
            // UpdateInstruction would also clear ShowRestartButton; it is cleared explicitly here
            // first.
            CurrentStep = _restartTargetStep;
            UpdateInstruction();
        }

        private void UpdateInstruction()
        {
            // Any step change that passes through here clears a pending restart, so a validation
            // error does not outlive a step change.
            ShowRestartButton = false;
            switch (CurrentStep)
            {
                case BuggyCalibrationStep.Welcome:
                    InstructionText = _localizationService["BuggyCalibrationWelcomeMessage"];
                    break;
                case BuggyCalibrationStep.SafetyConfirmation:
                    InstructionText = _localizationService["BuggyCalibrationSafetyConfirmationMessage"];
                    break;
                case BuggyCalibrationStep.SteeringCenter:
                    InstructionText = _localizationService["BuggyCalibrationSteeringCenterMessage"];
                    break;
                case BuggyCalibrationStep.SteeringMinLeft:
                    InstructionText = _localizationService["BuggyCalibrationSteeringMinLeftMessage"];
                    break;
                case BuggyCalibrationStep.SteeringMaxRight:
                    InstructionText = _localizationService["BuggyCalibrationSteeringMaxRightMessage"];
                    break;
                case BuggyCalibrationStep.ThrottleNeutral:
                    InstructionText = _localizationService["BuggyCalibrationThrottleNeutralMessage"];
                    break;
                case BuggyCalibrationStep.ThrottleMax:
                    InstructionText = _localizationService["BuggyCalibrationThrottleMaxMessage"];
                    break;
                case BuggyCalibrationStep.ThrottleMin:
                    InstructionText = _localizationService["BuggyCalibrationThrottleMinMessage"];
                    break;
                case BuggyCalibrationStep.Complete:
                    InstructionText = _localizationService["BuggyCalibrationCompleteMessage"];
                    break;
            }

            UpdateKeepButtonState();
        }

        private void UpdateKeepButtonState()
        {
            // Without a saved calibration there is nothing to keep.
            if (!_hasExistingBuggyCalibration)
            {
                CanKeepCurrentStep = false;
                return;
            }

            // A stored value is offered only if it lies within 172..1811, so a saved 1500
            // qualifies and 2000 does not. Steps without a captured value never offer Keep.
            CanKeepCurrentStep = CurrentStep switch
            {
                BuggyCalibrationStep.SteeringCenter => IsPwmValueValid(_initialSteeringCenter),
                BuggyCalibrationStep.SteeringMinLeft => IsPwmValueValid(_initialSteeringMinLeft),
                BuggyCalibrationStep.SteeringMaxRight => IsPwmValueValid(_initialSteeringMaxRight),
                BuggyCalibrationStep.ThrottleNeutral => IsPwmValueValid(_initialThrottleNeutral),
                BuggyCalibrationStep.ThrottleMax => IsPwmValueValid(_initialThrottleMax),
                BuggyCalibrationStep.ThrottleMin => IsPwmValueValid(_initialThrottleMin),
                _ => false
            };
        }

        private static bool IsPwmValueValid(int value)
        {
            return value >= ElrsPwmMin && value <= ElrsPwmMax;
        }

        [RelayCommand]
        private void KeepCurrentStep()
        {
            // Guards against the command running while the button is hidden.
            if (!CanKeepCurrentStep)
                return;

            switch (CurrentStep)
            {
                case BuggyCalibrationStep.SteeringCenter:
                    // Each case restores the snapshot value and sets the next step directly; the
                    // last steering and throttle steps first validate the mix of kept and newly
                    // captured values.
                    SteeringCenter = _initialSteeringCenter;
                    CurrentStep = BuggyCalibrationStep.SteeringMinLeft;
                    break;
                case BuggyCalibrationStep.SteeringMinLeft:
                    SteeringMinLeft = _initialSteeringMinLeft;
                    CurrentStep = BuggyCalibrationStep.SteeringMaxRight;
                    break;
                case BuggyCalibrationStep.SteeringMaxRight:
                    SteeringMaxRight = _initialSteeringMaxRight;
                    if (!ValidateSteeringCalibration())
                        return;
                    CurrentStep = BuggyCalibrationStep.ThrottleNeutral;
                    break;
                case BuggyCalibrationStep.ThrottleNeutral:
                    ThrottleNeutral = _initialThrottleNeutral;
                    CurrentStep = BuggyCalibrationStep.ThrottleMax;
                    break;
                case BuggyCalibrationStep.ThrottleMax:
                    ThrottleMax = _initialThrottleMax;
                    CurrentStep = BuggyCalibrationStep.ThrottleMin;
                    break;
                case BuggyCalibrationStep.ThrottleMin:
                    ThrottleMin = _initialThrottleMin;
                    if (!ValidateThrottleCalibration())
                        return;
                    // As in NextStep, FinishCalibration moves to Complete and refreshes the
                    // instruction itself.
                    FinishCalibration();
                    return;
                default:
                    return;
            }

            UpdateInstruction();
        }

        private void FinishCalibration()
        {
            // The invert flags are copied again even though the change hooks already wrote them.
            _appConfig.BuggyCalibration.SteeringCenter = SteeringCenter;
            _appConfig.BuggyCalibration.SteeringMinLeft = SteeringMinLeft;
            _appConfig.BuggyCalibration.SteeringMaxRight = SteeringMaxRight;
            _appConfig.BuggyCalibration.InvertSteering = InvertSteering;
            _appConfig.BuggyCalibration.ThrottleNeutral = ThrottleNeutral;
            _appConfig.BuggyCalibration.ThrottleMin = ThrottleMin;
            _appConfig.BuggyCalibration.ThrottleMax = ThrottleMax;
            _appConfig.BuggyCalibration.InvertThrottle = InvertThrottle;

            // Reset trims to zero since new calibration correctly centers physical inputs
            _appConfig.CurrentInputProfile.SteeringAxis.Trim = 0;
            _appConfig.CurrentInputProfile.ThrottleAxis.Trim = 0;
            _appConfig.CurrentInputProfile.BrakeAxis.Trim = 0;

            // Set only after all values are copied; everything is then persisted in one Save.
            _appConfig.BuggyCalibration.IsCalibrated = true;

            _configService.Save();

            // Mark calibration done but keep connection open so monitoring continues
            _readInputTimer?.Stop();
            _keepConnectionOpen = true;
            LogService.LogInfo("Buggy calibration completed and saved. Keeping connection open.");

            // PreviousStep restarts the timer if the user steps back from Complete.
            CurrentStep = BuggyCalibrationStep.Complete;
            UpdateInstruction();
        }

        partial void OnInvertSteeringChanging(bool value)
        {
            // Writes to the config object at once but does not save; the value is persisted on the
            // next Save, such as in FinishCalibration or the SwapSteeringThrottle setter.
            _appConfig.BuggyCalibration.InvertSteering = value;
        }

        partial void OnInvertThrottleChanging(bool value)
        {
            _appConfig.BuggyCalibration.InvertThrottle = value;
        }

        public void Dispose()
        {
            // Reading stops and the culture handler is removed first; disconnect failures are
            // swallowed so disposal still completes.
            _readInputTimer?.Stop();
            _localizationService.CultureChanged -= OnCultureChanged;

            // Only disconnect if calibration was NOT completed (user closed prematurely)
            if (!_keepConnectionOpen)
            {
                try
                {
                    _elrsService.Disconnect();
                }
                catch { }
            }
        }
    }
}
