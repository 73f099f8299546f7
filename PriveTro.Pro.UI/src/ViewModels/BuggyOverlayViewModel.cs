/*
 * Drives a HUD overlay for steering and throttle. A background loop queues a UI-thread refresh
 * about every 33 ms. Each refresh reads the input service, the physics service and the buggy
 * calibration, then recomputes bar geometry, steering angles, PWM text, speed, gear and the
 * session timer. Connection, safety and FFB values arrive as events from the shared status service
 * and are copied into bindable properties. Connection changes also start or clear the session
 * clock. The constructor starts the loop and subscribes to the events, and Dispose cancels the
 * loop and unsubscribes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the Buggy HUD Overlay window
    /// Manages real-time display of throttle bar and steering wheel visualization
    /// </summary>
    public partial class BuggyOverlayViewModel : ObservableObject
    {
        /// <summary>
        /// ELRS value bounds used only by ToElrsPercent. PWM values outside them are clamped before
        /// conversion, so the percentage stays within 0 to 100.
        /// </summary>
        private const int ElrsPwmMin = 172;
        private const int ElrsPwmMax = 1811;
        private readonly InputReadingService _inputReading;
        private readonly PriveTro.Pro.Core.Models.AppConfig _config;
        private readonly ConnectionStatusService _connectionStatus;
        private readonly PhysicsService _physics;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Created in the constructor and passed to the loop as a token. Dispose cancels it, which
        /// stops the loop at its next check.
        /// </summary>
        private CancellationTokenSource? _updateCts;
        /// <summary>
        /// Set to the connect time when connected, either at construction or on a connect event,
        /// and null otherwise. UpdateSessionAndSpeed measures the elapsed time from it.
        /// </summary>
        private DateTime? _sessionStartUtc;

        [ObservableProperty]
        private double steeringAngleDegrees;

        [ObservableProperty]
        private double rawSteeringAngleDegrees;

        [ObservableProperty]
        private double rawThrottleBarHeight;

        [ObservableProperty]
        private double rawThrottleBarY;

        [ObservableProperty]
        private double rawBrakeBarHeight;

        [ObservableProperty]
        private double rawBrakeBarY;

        /// <summary>
        /// Vertical position of the bidirectional throttle marker. 70 is neutral, and the value
        /// moves 30 px either side (40 to 100).
        /// </summary>
        [ObservableProperty]
        private double throttleBarPositionY;

        [ObservableProperty]
        private Brush throttleBarColor;

        [ObservableProperty]
        private string throttlePercentageText;

        [ObservableProperty]
        private string steeringValueText;

        [ObservableProperty]
        private string throttleValueText;

        [ObservableProperty]
        private string brakeValueText;

        [ObservableProperty]
        private bool isConnected;

        [ObservableProperty]
        private string connectionStatusText;

        [ObservableProperty]
        private string safetyStatusText;

        [ObservableProperty]
        private string speedKmhText;

        [ObservableProperty]
        private string overlayGearText;

        [ObservableProperty]
        private string overlayPowerText;

        [ObservableProperty]
        private string sessionTimerText;

        /// <summary>
        /// Height from 0 to 60. AcceleratorBarY is always set to 90 minus this height, so the bar's
        /// bottom stays fixed at 90 and it grows upward.
        /// </summary>
        [ObservableProperty]
        private double acceleratorBarHeight;

        [ObservableProperty]
        private double acceleratorBarY;

        [ObservableProperty]
        private double ffbOutputPercent;

        /// <summary>
        /// Gets the localization service
        /// </summary>
        public LocalizationService LocalizationService => _localizationService;

        /// <summary>
        /// Flipped by ToggleExpand, which the toolkit exposes as ToggleExpandCommand for binding.
        /// </summary>
        [ObservableProperty]
        private bool isExpanded = true;

        [RelayCommand]
        private void ToggleExpand() => IsExpanded = !IsExpanded;

        public BuggyOverlayViewModel(
            InputReadingService inputReading,
            PriveTro.Pro.Core.Models.AppConfig config,
            ConnectionStatusService connectionStatus,
            PhysicsService physics,
            LocalizationService localizationService)
        {
            _inputReading = inputReading ?? throw new ArgumentNullException(nameof(inputReading));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _connectionStatus = connectionStatus ?? throw new ArgumentNullException(nameof(connectionStatus));
            _physics = physics ?? throw new ArgumentNullException(nameof(physics));
            _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

            // Initialize with default values
            SteeringAngleDegrees = 0;
            RawSteeringAngleDegrees = 0;
            ThrottleBarPositionY = 70; // Neutral/zero point
            RawThrottleBarHeight = 0;  // Default height
            RawThrottleBarY = 105;    // Bottom + (60 - 0) for h=0, standard HUD style
            RawBrakeBarHeight = 0;
            RawBrakeBarY = 105;
            ThrottleBarColor = new SolidColorBrush(Color.FromRgb(102, 102, 102)); // Gray
            ThrottlePercentageText = "0%";
            SteeringValueText = "Steering: ---";
            ThrottleValueText = "Throttle: ---";
            BrakeValueText = "Combined: ---";
            SpeedKmhText = "0 km/h";
            OverlayGearText = _physics.CurrentGear.ToString();
            OverlayPowerText = $"{_config.CurrentInputProfile.MaxPowerPercentage}%";
            SessionTimerText = "00m00s";
            AcceleratorBarHeight = 0;
            AcceleratorBarY = 90; // Default: at bottom (y + height = 90)
            FfbOutputPercent = _connectionStatus.FfbOutputPercent;

            // A connection that already exists at construction raises no connect event, so the
            // session clock starts here instead.
            IsConnected = _connectionStatus.IsConnected;
            if (IsConnected)
                _sessionStartUtc = DateTime.UtcNow;
            UpdateConnectionStatus();
            SafetyStatusText = _connectionStatus.SafetyStatus;

            // Subscribe to shared state events
            _connectionStatus.ConnectionStatusChanged += OnConnectionStatusChanged;
            // Each of these handlers is removed again in Dispose.
            _connectionStatus.SafetyStatusChanged += OnSafetyStatusChanged;
            _connectionStatus.FfbOutputPercentChanged += OnSharedFfbOutputPercentChanged;

            // Start update loop at ~30 FPS (33ms intervals)
            _updateCts = new CancellationTokenSource();
            // Fire-and-forget on the thread pool. The loop runs until the token is cancelled, and
            // nothing awaits the task.
            _ = Task.Run(() => UpdateLoop(_updateCts.Token));
        }

        /// <summary>
        /// Update loop that runs at 30 FPS to refresh UI
        /// </summary>
        private void UpdateLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // BeginInvoke queues the refresh on the UI thread without waiting, so property
                    // notifications fire on that thread. Exceptions thrown inside the queued
                    // delegate happen later on the dispatcher, outside this try. When
                    // Application.Current is null, nothing is queued but the loop keeps sleeping
                    // and polling.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    {
                        UpdateSteering();
                        UpdateThrottle();
                        UpdateSessionAndSpeed();
                    }, System.Windows.Threading.DispatcherPriority.Background);

                    // Cancellation is only seen at the while check, so the loop can stop up to one
                    // sleep interval after Cancel.
                    Thread.Sleep(33); // ~30 FPS
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop carries on with the next tick.
                    LogService.LogError("Error in overlay update loop", ex);
                }
            }
        }

        /// <summary>
        /// Both branches reset the timer text. Connecting restarts the clock from now, and
        /// disconnecting clears it so the timer shows zero until the next connect.
        /// </summary>
        private void OnConnectionStatusChanged(bool connected)
        {
            IsConnected = connected;
            if (connected)
            {
                _sessionStartUtc = DateTime.UtcNow;
                SessionTimerText = "00m00s";
            }
            else
            {
                _sessionStartUtc = null;
                SessionTimerText = "00m00s";
            }
            UpdateConnectionStatus();
        }

        private void UpdateConnectionStatus()
        {
            ConnectionStatusText = IsConnected ? "🟢 ONLINE" : "🔴 OFFLINE";
        }

        private void OnSafetyStatusChanged(string status)
        {
            SafetyStatusText = status;
        }

        private void OnSharedFfbOutputPercentChanged(double value)
        {
            FfbOutputPercent = value;
        }

        /// <summary>
        /// Update steering wheel rotation from current axis input
        /// </summary>
        private void UpdateSteering()
        {
            // Check if device is bound
            if (string.IsNullOrEmpty(_config.SteeringAxis.DeviceGuid))
            {
                // With no steering device bound, both angles are zeroed and "N/A" distinguishes
                // this case from a mere disconnect.
                SteeringAngleDegrees = 0;
                RawSteeringAngleDegrees = 0;
                SteeringValueText = "Steering: N/A";
                return;
            }

            // Only accurate when connected
            if (!IsConnected)
            {
                SteeringAngleDegrees = 0;
                RawSteeringAngleDegrees = 0;
                SteeringValueText = "Steering: ---";
                return;
            }

            // Read raw steering input (0-1 normalized from hardware)
            double rawSteeringInput = _inputReading.SteeringInput;
            
            // Update raw visualization (for StW-Raw control)
            RawSteeringAngleDegrees = System.Math.Clamp((rawSteeringInput - 0.5) * 60.0, -30.0, 30.0);

            // Match Console feedback: display the final ELRS microseconds that
            // the buggy calibration pipeline will send, including dead-zone and limiter.
            int steeringPwm = CalculateSteeringPwm(rawSteeringInput);
            // Worked example with MinLeft 1000, Center 1500, MaxRight 2000 and input 0.75. The raw
            // angle is (0.75 - 0.5) * 60 = 15°. CalculateSteeringPwm gives 1750. 1750 is above
            // center, so it is divided by the right span: 250 / 500 = 0.5, which gives 15°.
            var calibration = _config.BuggyCalibration;
            // Ordering the two ends lets a reversed calibration, where MinLeft is greater than
            // MaxRight, still produce a valid clamp range.
            int minPwm = Math.Min(calibration.SteeringMinLeft, calibration.SteeringMaxRight);
            int maxPwm = Math.Max(calibration.SteeringMinLeft, calibration.SteeringMaxRight);
            int clampedPwm = Math.Clamp(steeringPwm, minPwm, maxPwm);
            // The floor of 1 prevents division by zero when the center sits on one of the ends.
            int leftRange = Math.Max(1, Math.Abs(calibration.SteeringCenter - minPwm));
            int rightRange = Math.Max(1, Math.Abs(maxPwm - calibration.SteeringCenter));
            // Each side is scaled by its own span, so an asymmetric calibration still reaches
            // exactly -1 and +1 at its two ends.
            double normalizedSteering = clampedPwm <= calibration.SteeringCenter
                ? (double)(clampedPwm - calibration.SteeringCenter) / leftRange
                : (double)(clampedPwm - calibration.SteeringCenter) / rightRange;

            SteeringAngleDegrees = System.Math.Clamp(normalizedSteering * 30.0, -30.0, 30.0);
            // Inversion is applied after clamping, so the angle stays within ±30°.
            if (calibration.InvertSteering) SteeringAngleDegrees = -SteeringAngleDegrees;

            // Shows the PWM value together with its position in the ELRS range. For example, 992
            // is about 50%.
            SteeringValueText = $"Steering: {steeringPwm} ({ToElrsPercent(steeringPwm):F0}%)";
        }

        /// <summary>
        /// Update throttle bar visualization from current input
        /// </summary>
        private void UpdateThrottle()
        {
            // Check if device is bound
            if (string.IsNullOrEmpty(_config.ThrottleAxis.DeviceGuid))
            {
                // An unbound throttle axis zeroes only the bars. It returns before the dashboard
                // text and color are touched.
                AcceleratorBarHeight = 0;
                AcceleratorBarY = 90;
                RawBrakeBarHeight = 0;
                RawBrakeBarY = 90;
                return;
            }

            // Read raw inputs - Combined Mode logic (always compute for raw visuals)
            double throttleInput = _inputReading.ThrottleInput;
            double brakeInput = _inputReading.BrakeInput;

            // Update professional bars - ALWAYS update even if 0
            AcceleratorBarHeight = System.Math.Clamp(throttleInput, 0.0, 1.0) * 60.0;
            // For example, an input of 0.5 gives height 30 and Y 60. Inputs outside 0 to 1 are
            // clamped first.
            AcceleratorBarY = 90 - AcceleratorBarHeight;

            // Update raw bars using raw inputs - ALWAYS update even if 0
            RawBrakeBarHeight = System.Math.Clamp(brakeInput, 0.0, 1.0) * 60.0; // Height from 0 to 60
            RawBrakeBarY = 90 - RawBrakeBarHeight; // Standardized to Bottom=90
            
            // If disconnected, reset only the dashboard display (but keep raw bars active for calibration)
            if (!IsConnected)
            {
                // The dashboard resets to neutral gray while the raw bars above keep tracking the
                // input.
                ThrottleBarPositionY = 70;
                ThrottleBarColor = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                ThrottlePercentageText = "0%";
                ThrottleValueText = "Throttle: ---";
                BrakeValueText = "Combined: ---";
                return; // Do not clear Raw bars
            }

            // Match Console feedback: use exact microseconds sent to ELRS as the
            // final throttle PWM value after dead-zone calibration.
            var physicsPwm = _physics.LastThrottlePwm;
            // Both values come from the physics service's most recent computation. This method
            // only reads them.
            var physicsInput = _physics.LastNetInput;

            // Scala la visualizzazione ma rispetta il Neutral inviato
            double visualValue = physicsInput;
            // Only positive input is rescaled. Zero and negative net input are displayed
            // unchanged.
            if (physicsInput > 0) 
            {
                 var calib = _config.BuggyCalibration;
                 // Compares the expected PWM for this input, on a linear ramp from neutral to
                 // ThrottleMax, with the PWM actually sent. Example: neutral 1500, max 2000, input
                 // 0.5 gives an expected 1750 and a range of 250. A sent value of 1700 gives a
                 // ratio of 0.8, so visualValue is 0.4. When the sent PWM matches the ramp,
                 // visualValue equals the input.
                 double maxPwm = calib.ThrottleNeutral + (physicsInput * (calib.ThrottleMax - calib.ThrottleNeutral));
                 
                 // Calcola la frazione dello spazio utile occupata dal PWM attuale rispetto al Neutral,
                 // e la usa per scalare la barra.
                 double usableRange = maxPwm - calib.ThrottleNeutral;
                 double barRatio = (physicsPwm - calib.ThrottleNeutral) / usableRange;
                 visualValue = physicsInput * barRatio;
            }
            
            ThrottleValueText = $"Throttle: {physicsPwm} ({ToElrsPercent(physicsPwm):F0}%)";
            // The P0 format renders the fraction as a whole percentage, so 0.4 shows as 40%.
            BrakeValueText = $"Combined: {visualValue:P0}";
            
            // Update throttle bar position (-1 to 1 mapped to 100 to 40, 30px either side of 70)
            ThrottleBarPositionY = 70 - (visualValue * 30);

            // Determine color and percentage based on visualValue
            if (System.Math.Abs(visualValue) < 0.05)
            {
                // A dead band of ±0.05 keeps tiny values gray at 0% so the display does not
                // flicker around neutral.
                ThrottleBarColor = new SolidColorBrush(Color.FromRgb(102, 102, 102)); // Gray
                ThrottlePercentageText = "0%";
            }
            else if (visualValue > 0)
            {
                // For example, visualValue 0.4 gives green, "+40%" and a marker position of 58.
                // The int cast truncates, so 0.456 shows as +45%.
                ThrottleBarColor = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                ThrottlePercentageText = $"+{(int)(visualValue * 100)}%";
            }
            else
            {
                ThrottleBarColor = new SolidColorBrush(Color.FromRgb(255, 107, 107)); // Red
                // Negative values already carry their minus sign. Truncation goes toward zero, so
                // -0.456 shows as -45%.
                ThrottlePercentageText = $"{(int)(visualValue * 100)}%";
            }
        }

        private void UpdateSessionAndSpeed()
        {
            // Speed, gear and power refresh on every tick, whether or not a connection exists.
            SpeedKmhText = $"{_physics.VirtualSpeed:F0} km/h";
            OverlayGearText = _physics.CurrentGear.ToString();
            OverlayPowerText = $"{_config.CurrentInputProfile.MaxPowerPercentage}%";

            // The start time is set at construction when already connected, or by the next
            // connect event.
            if (!IsConnected || !_sessionStartUtc.HasValue)
            {
                SessionTimerText = "00m00s";
                return;
            }

            var elapsed = DateTime.UtcNow - _sessionStartUtc.Value;
            // The floor at zero keeps the timer from going negative if the clock reports a time
            // earlier than the start.
            var totalSeconds = Math.Max(0, (int)elapsed.TotalSeconds);
            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            // For example, 125 s shows as 02m05s. Minutes are not capped, so 3700 s shows as
            // 61m40s.
            SessionTimerText = $"{minutes:00}m{seconds:00}s";
        }

        public void Dispose()
        {
            // Cancel runs before Dispose, so the loop sees the request. Removing the handlers
            // stops the status service from calling into this instance.
            _updateCts?.Cancel();
            _updateCts?.Dispose();
            _connectionStatus.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _connectionStatus.SafetyStatusChanged -= OnSafetyStatusChanged;
            _connectionStatus.FfbOutputPercentChanged -= OnSharedFfbOutputPercentChanged;
        }

        /// <summary>
        /// Maps input from 0 to 1 onto PWM around the center. The larger of the two spans is used
        /// for both sides, so the shorter side reaches its end early and then clamps. With MinLeft
        /// 1100, Center 1500, MaxRight 2000 the range is 500. An input of 0.1 gives 1100, and an
        /// input of 0 gives 1000, which clamps to 1100.
        /// </summary>
        private int CalculateSteeringPwm(double steeringInput)
        {
            var calibration = _config.BuggyCalibration;
            int leftRange = Math.Max(1, Math.Abs(calibration.SteeringCenter - calibration.SteeringMinLeft));
            int rightRange = Math.Max(1, Math.Abs(calibration.SteeringMaxRight - calibration.SteeringCenter));
            int range = Math.Max(leftRange, rightRange);
            // When MaxRight is below MinLeft, direction becomes -1, so a higher input still moves
            // toward MaxRight.
            int direction = calibration.SteeringMaxRight >= calibration.SteeringMinLeft ? 1 : -1;
            int offset = (int)Math.Round((Math.Clamp(steeringInput, 0.0, 1.0) - 0.5) * 2.0 * range * direction);
            int min = Math.Min(calibration.SteeringMinLeft, calibration.SteeringMaxRight);
            int max = Math.Max(calibration.SteeringMinLeft, calibration.SteeringMaxRight);
            return Math.Clamp(calibration.SteeringCenter + offset, min, max);
        }

        private static double ToElrsPercent(int pwm)
        {
            // Examples: 172 gives 0, 1811 gives 100, and 992 gives about 50.03. Values beyond the
            // bounds clamp, so 2000 also gives 100.
            return (Math.Clamp(pwm, ElrsPwmMin, ElrsPwmMax) - ElrsPwmMin) * 100.0 / (ElrsPwmMax - ElrsPwmMin);
        }
    }
}
