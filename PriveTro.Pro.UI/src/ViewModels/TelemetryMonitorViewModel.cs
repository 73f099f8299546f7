/*
 * Polls a telemetry receiver every 50 ms on the WPF dispatcher and turns its most recent frame
 * into bindable text, bar widths and status brushes for a monitor view. The constructor starts the
 * receiver if it is not already listening, sets the initial 3D camera pose and then starts the
 * timer. Each OnTick measures per-stream rates from the decoder's counters (only when the decoder
 * is a MavlinkPrivetroDecoder) and derives the connection status from the time since the last
 * frame. It then spreads the frame over the steering, IMU, orientation, GPS, power and flag
 * sections. State carried between ticks is the rate window snapshots, the receipt time of the last
 * frame fed to the orientation filter, and the last good GPS position that OpenMaps uses.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class TelemetryMonitorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Largest width SetBi gives either half of a bidirectional bar; any value at or beyond its
        /// range fills that half to exactly this, so the whole bar spans twice this.
        /// </summary>
        public const double HalfTrack = 130.0;
        /// <summary>
        /// Gap since the last frame above which the status turns red; the comparison is strict, so
        /// exactly 700 ms still shows Live.
        /// </summary>
        private const double SilenceMs = 700.0;

        // Status colours, frozen so they are safe to bind from
        // any thread and never pay the freeze cost again.
        private static readonly Brush Green = Frozen("#4CAF50");
        private static readonly Brush Orange = Frozen("#FFA726");
        private static readonly Brush Red = Frozen("#EF5350");
        private static readonly Brush Blue = Frozen("#42A5F5");
        private static readonly Brush Grey = Frozen("#555555");

        private readonly TelemetryReceiverService _receiver;
        /// <summary>
        /// Null when the injected decoder is some other ITelemetryDecoder type; rate measurement is
        /// then skipped and ImuHz, GpsHz and SysHz stay at 0.
        /// </summary>
        private readonly MavlinkPrivetroDecoder? _decoder;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread, so OnTick sets every bound
        /// property on the UI thread.
        /// </summary>
        private readonly DispatcherTimer _timer;

        // Stream-rate measurement (IMU / GPS / state heartbeat).
        private long _prevImuSamples;
        /// <summary>
        /// Counter snapshots taken at the start of the current rate window; the differences from
        /// them give the rates.
        /// </summary>
        private long _prevNav;
        private long _prevSys;
        /// <summary>
        /// MinValue means no window has started; the first tick that has a decoder seeds the
        /// snapshots.
        /// </summary>
        private DateTime _rateWindowUtc = DateTime.MinValue;

        // Dead-reckoning attitude solver + timing (pitch / roll / yaw from
        // the accel gravity vector and integrated gyro).
        private readonly ImuOrientationFilter _orientation = new();
        /// <summary>
        /// ReceivedUtc of the last frame fed to the orientation filter; MinValue means none yet,
        /// which yields dt = 0 on the first update.
        /// </summary>
        private DateTime _lastFrameUtc = DateTime.MinValue;

        // GPS "last known position" - held so a momentary fix loss still lets
        // the user jump to where the car was.
        private double _lastGpsLat;
        /// <summary>
        /// Written only when the fix is 2 or higher, so both stay 0 until HasLastKnown becomes
        /// true.
        /// </summary>
        private double _lastGpsLon;

        // ==================================================================
        // Connection / performance
        // ==================================================================
        [ObservableProperty] private string _statusText = "Starting...";
        /// <summary>
        /// Each [ObservableProperty] field generates a public property with change notification.
        /// Fields ending in W are bar widths: bidirectional ones come from SetBi in 0..HalfTrack,
        /// and single bars are a Clamp01 ratio times 260.
        /// </summary>
        [ObservableProperty] private Brush _statusBrush = Grey;
        [ObservableProperty] private double _rateHz;
        [ObservableProperty] private long _framesDecoded;
        [ObservableProperty] private long _decodeErrors;
        [ObservableProperty] private string _uptimeText = "--";
        [ObservableProperty] private long _seq;
        [ObservableProperty] private double _imuHz;
        [ObservableProperty] private double _gpsHz;
        [ObservableProperty] private double _sysHz;

        // ==================================================================
        // Steering
        // ==================================================================
        [ObservableProperty] private string _steerText = "--";
        [ObservableProperty] private double _steerNegW;
        /// <summary>
        /// SetBi keeps at least one of these two at zero.
        /// </summary>
        [ObservableProperty] private double _steerPosW;

        // ==================================================================
        // Steering magnet position
        // ==================================================================
        [ObservableProperty] private bool _tmagPresent;
        /// <summary>
        /// Updated only while TmagPresent is true; when the sensor is absent they keep their last
        /// shown values.
        /// </summary>
        [ObservableProperty] private string _tmagAngleText = "--";
        [ObservableProperty] private string _tmagMagText = "--";
        [ObservableProperty] private double _tmagMagW;

        // ==================================================================
        // Detected vehicle state
        // ==================================================================
        [ObservableProperty] private string _vehicleStateLabel = "";

        // ==================================================================
        // IMU accel (g)
        // ==================================================================
        [ObservableProperty] private string _accelXText = "--";
        /// <summary>
        /// The accel texts and widths keep their previous values whenever a frame lacks three accel
        /// components.
        /// </summary>
        [ObservableProperty] private string _accelYText = "--";
        [ObservableProperty] private string _accelZText = "--";
        [ObservableProperty] private string _accelMagText = "--";
        [ObservableProperty] private double _axNegW;
        [ObservableProperty] private double _axPosW;
        [ObservableProperty] private double _ayNegW;
        [ObservableProperty] private double _ayPosW;
        [ObservableProperty] private double _azNegW;
        [ObservableProperty] private double _azPosW;

        // ==================================================================
        // IMU gyro (deg/s)
        // ==================================================================
        [ObservableProperty] private string _gyroXText = "--";
        [ObservableProperty] private string _gyroYText = "--";
        [ObservableProperty] private string _gyroZText = "--";
        [ObservableProperty] private double _gxNegW;
        [ObservableProperty] private double _gxPosW;
        [ObservableProperty] private double _gyNegW;
        [ObservableProperty] private double _gyPosW;
        [ObservableProperty] private double _gzNegW;
        [ObservableProperty] private double _gzPosW;

        // ==================================================================
        // Rollover (frame-detected, see RolloverBrush)
        // ==================================================================
        [ObservableProperty] private Brush _rolloverBrush = Grey;

        // ==================================================================
        // Orientation (dead-reckoned from IMU accel + gyro; no magnetometer)
        // ==================================================================
        [ObservableProperty] private double _pitchDeg;
        /// <summary>
        /// Copied from the filter only when a new frame that has both accel and gyro data is
        /// integrated.
        /// </summary>
        [ObservableProperty] private double _rollDeg;
        [ObservableProperty] private double _yawDeg;
        [ObservableProperty] private string _attitudeText = "--";

        // ==================================================================
        // Front / Rear camera (toggle)
        // ==================================================================
        [ObservableProperty] private bool _rearView;
        /// <summary>
        /// In both poses ApplyCamera sets CamLook to the negation of CamPosition, so the camera
        /// points at the origin.
        /// </summary>
        [ObservableProperty] private Point3D _camPosition;
        [ObservableProperty] private Vector3D _camLook;
        [ObservableProperty] private Vector3D _camUp = new(0, 0, 1);
        /// <summary>
        /// ApplyCamera sets 3.0 for the rear pose and 4.6 for the default pose.
        /// </summary>
        [ObservableProperty] private double _camWidth;

        // ==================================================================
        // GPS
        // ==================================================================
        [ObservableProperty] private string _gpsFixText = "NO FIX";
        /// <summary>
        /// Starts as NO FIX in red until the first frame reports a fix.
        /// </summary>
        [ObservableProperty] private Brush _gpsFixBrush = Red;
        [ObservableProperty] private int _gpsSats;
        [ObservableProperty] private double _satsW;
        [ObservableProperty] private string _gpsPosText = "lat -- / lon --";
        [ObservableProperty] private string _speedText = "--";
        [ObservableProperty] private double _speedW;
        [ObservableProperty] private string _headingText = "--";
        [ObservableProperty] private double _headingAngle;
        [ObservableProperty] private bool _gpsValid;
        /// <summary>
        /// Never reset to false, so after one fix of 2 or higher OpenMaps stays usable for the life
        /// of the view model.
        /// </summary>
        [ObservableProperty] private bool _hasLastKnown;
        [ObservableProperty] private string _lastKnownText = "";

        // ==================================================================
        // Battery / VTX / temperature
        // ==================================================================
        [ObservableProperty] private string _batteryText = "--";
        [ObservableProperty] private double _batteryW;
        [ObservableProperty] private Brush _batteryBrush = Grey;
        [ObservableProperty] private string _vtxText = "--";
        [ObservableProperty] private double _vtxW;
        [ObservableProperty] private Brush _vtxBrush = Grey;
        [ObservableProperty] private string _tempText = "--";
        [ObservableProperty] private Brush _tempBrush = Grey;

        // Bottom status strip
        [ObservableProperty] private Brush _lowBattBrush = Grey;
        /// <summary>
        /// The status strip brushes are driven only by frame flags and return to grey when a flag
        /// clears.
        /// </summary>
        [ObservableProperty] private Brush _gpsLostBrush = Grey;
        [ObservableProperty] private Brush _gpsRepeatedBrush = Grey;
        [ObservableProperty] private Brush _lowSignalBrush = Grey;

        public TelemetryMonitorViewModel(
            TelemetryReceiverService receiver,
            ITelemetryDecoder decoder)
        {
            // The receiver is required, while a decoder of another type only disables the rate
            // readouts.
            _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
            _decoder = decoder as MavlinkPrivetroDecoder;

            // Be self-sufficient: start listening on the canonical MAVLink
            // port if nothing else has already, so the dialog shows live
            // data without a side channel.
            if (!_receiver.IsListening)
            {
                // A start failure is logged and swallowed; the timer still starts, and the status
                // line then follows whatever IsListening reports.
                try { _receiver.Start(TelemetryReceiverService.DefaultListenIp, TelemetryReceiverService.DefaultListenPort); }
                catch (Exception ex)
                {
                    LogService.LogError("TelemetryMonitor: receiver start failed", ex);
                }
            }

            // Runs before the timer starts, so the camera properties hold the default non-rear
            // pose from construction.
            ApplyCamera();

            // Twenty refreshes a second, independent of the frame rate, so the same frame can be
            // read on several ticks.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        /// <summary>
        /// Generated hook that runs after RearView changes and recomputes the whole camera pose.
        /// </summary>
        partial void OnRearViewChanged(bool value) => ApplyCamera();

        private void ApplyCamera()
        {
            // RearView selects between two fixed poses. Nothing else moves the camera.
            if (RearView)
            {
                // Rear-facing view.
                CamPosition = new Point3D(-3.4, 0, 1.7);
                CamLook = new Vector3D(3.4, 0, -1.7);
                CamWidth = 3.0;
            }
            else
            {
                CamPosition = new Point3D(3.2, -3.2, 2.6);
                CamLook = new Vector3D(-3.2, 3.2, -2.6);
                CamWidth = 4.6;
            }

            // World-up Z.
            CamUp = new Vector3D(0, 0, 1);
        }

        // ==================================================================
        // Commands
        // ==================================================================

        /// <summary>Open the last known fix in the default browser (Google Maps).</summary>
        [RelayCommand]
        private void OpenMaps()
        {
            // Nothing to open before any fix of 2 or higher has been stored.
            if (!HasLastKnown) return;
            try
            {
                // Invariant culture keeps a dot as the decimal separator in the URL regardless of
                // locale, e.g. 48.1 becomes "48.100000".
                var lat = _lastGpsLat.ToString("F6", CultureInfo.InvariantCulture);
                var lon = _lastGpsLon.ToString("F6", CultureInfo.InvariantCulture);
                // UseShellExecute must be true for a URL to open in the default handler on .NET
                // Core, where it defaults to false.
                Process.Start(new ProcessStartInfo(
                    $"https://www.google.com/maps?q={lat},{lon}") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed launch cannot escape the
                // command.
                LogService.LogError("TelemetryMonitor: open maps failed", ex);
            }
        }

        // ==================================================================
        // Timer tick
        // ==================================================================

        private void OnTick(object? sender, EventArgs e)
        {
            // ---- stream-rate measurement (MAVLink decoder only) -------------
            if (_decoder is not null)
            {
                var now = DateTime.UtcNow;
                // The first tick only records baselines. The window is then zero, so no rate is
                // shown until about a second later.
                if (_rateWindowUtc == DateTime.MinValue)
                {
                    _rateWindowUtc = now;
                    _prevImuSamples = _decoder.ImuSampleCount;
                    _prevNav = _decoder.NavCount;
                    _prevSys = _decoder.SysCount;
                }
                var window = (now - _rateWindowUtc).TotalSeconds;
                // With 50 ms ticks the rates update roughly every 1.00 to 1.05 s. For example, 412
                // new IMU samples over 1.03 s give ImuHz 400.
                if (window >= 1.0)
                {
                    ImuHz = Math.Round((_decoder.ImuSampleCount - _prevImuSamples) / window, 0);
                    GpsHz = Math.Round((_decoder.NavCount - _prevNav) / window, 0);
                    // SysHz keeps one decimal, while the IMU and GPS rates are rounded to whole
                    // numbers.
                    SysHz = Math.Round((_decoder.SysCount - _prevSys) / window, 1);
                    // The snapshots and window start move together, so the next window counts only
                    // new messages.
                    _prevImuSamples = _decoder.ImuSampleCount;
                    _prevNav = _decoder.NavCount;
                    _prevSys = _decoder.SysCount;
                    _rateWindowUtc = now;
                }
            }

            // ---- connection indicator --------------------------------------
            RateHz = Math.Round(_receiver.ReceiveRateHz, 0);
            FramesDecoded = _receiver.FramesDecoded;
            DecodeErrors = _receiver.DecodeErrors;

            // A negative value means no frame has arrived yet; the branches below rely on that.
            var silenceMs = _receiver.MillisecondsSinceLastFrame;
            // Listening is checked first, so a stopped receiver shows Stopped whatever its silence
            // value.
            if (!_receiver.IsListening)
            {
                StatusText = "Stopped";
                StatusBrush = Grey;
            }
            else if (silenceMs < 0)
            {
                StatusText = "Waiting for first frame...";
                StatusBrush = Orange;
            }
            else if (silenceMs > SilenceMs)
            {
                // For example, 1840 ms of silence shows "SILENT (1.8s)".
                StatusText = $"SILENT ({silenceMs / 1000.0:F1}s) - buggy off / out of range?";
                StatusBrush = Red;
            }
            else
            {
                StatusText = $"Live @ {RateHz:F0} Hz";
                StatusBrush = Green;
            }

            // With no frame yet, only the status and counters above are refreshed. All
            // frame-derived properties keep their initial values.
            var frame = _receiver.LastFrame;
            if (frame is null) return;

            Seq = frame.Seq;
            var ms = frame.TimestampMs;
            // Builds a minutes:seconds string from the frame's millisecond timestamp; minutes are
            // not wrapped into hours.
            UptimeText = $"{ms / 60000}:{(ms / 1000) % 60:00}";

            // ---- steering -----------------------------------------------------
            var steerDeg = frame.Steer * 30.0;
            // Custom format sections give positives a plus sign, negatives a minus sign and zero
            // plain "0.0".
            SteerText = $"{steerDeg:+0.0;-0.0;0.0} deg";
            SetBi(steerDeg, 30.0, v => SteerNegW = v, v => SteerPosW = v);

            // ---- steering magnet position ------------------------------------
            TmagPresent = frame.TmagPresent;
            if (frame.TmagPresent)
            {
                // The raw angle is divided by 16 for display. For example, raw 720 shows "45.0 deg
                // (raw 720)".
                TmagAngleText = $"{frame.TmagAngleRaw / 16.0:0.0} deg (raw {frame.TmagAngleRaw})";
                TmagMagText = $"{frame.TmagMag} / 255";
                // For example, magnitude 128 gives 128/255 ≈ 0.502, times 260 ≈ 130.5.
                TmagMagW = Clamp01(frame.TmagMag / 255.0) * 260.0;
            }

            // ---- detected vehicle state -------------------------------------
            VehicleStateLabel = VehicleStateDetector.Label(
                VehicleStateDetector.Detect(frame.AccelG, frame.GyroDps, frame.SpeedKmh));

            // ---- IMU accel/gyro (only when present) ---------------------------
            if (frame.AccelG is { Length: >= 3 })
            {
                // The pattern requires a non-null array with at least three elements; shorter or
                // missing arrays leave the previous readouts in place.
                AccelXText = $"{frame.AccelG[0]:+0.00;-0.00;0.00} g";
                AccelYText = $"{frame.AccelG[1]:+0.00;-0.00;0.00} g";
                AccelZText = $"{frame.AccelG[2]:+0.00;-0.00;0.00} g";
                // Euclidean length of the accel vector. For example, (0.6, 0, 0.8) and (0, 0, 1)
                // both give 1.00 g.
                var mag = Math.Sqrt(
                    frame.AccelG[0] * frame.AccelG[0] +
                    frame.AccelG[1] * frame.AccelG[1] +
                    frame.AccelG[2] * frame.AccelG[2]);
                AccelMagText = $"|a| {mag:F2} g";
                // Range 2 g. For example, 1 g gives a positive bar of 65, and anything beyond ±2 g
                // fills 130.
                SetBi(frame.AccelG[0], 2.0, v => AxNegW = v, v => AxPosW = v);
                SetBi(frame.AccelG[1], 2.0, v => AyNegW = v, v => AyPosW = v);
                SetBi(frame.AccelG[2], 2.0, v => AzNegW = v, v => AzPosW = v);
            }
            if (frame.GyroDps is { Length: >= 3 })
            {
                GyroXText = $"{frame.GyroDps[0]:+0.0;-0.0;0.0} deg/s";
                GyroYText = $"{frame.GyroDps[1]:+0.0;-0.0;0.0} deg/s";
                GyroZText = $"{frame.GyroDps[2]:+0.0;-0.0;0.0} deg/s";
                // Range 300 deg/s. For example, -150 deg/s gives a negative bar of 65.
                SetBi(frame.GyroDps[0], 300.0, v => GxNegW = v, v => GxPosW = v);
                SetBi(frame.GyroDps[1], 300.0, v => GyNegW = v, v => GyPosW = v);
                SetBi(frame.GyroDps[2], 300.0, v => GzNegW = v, v => GzPosW = v);
            }

            // ---- orientation (dead reckoning: gravity + gyro) ---------------
            // The buggy has no magnetometer, so yaw cannot be made absolute
            // from magnetic north; it is gyro-integrated from power-on and
            // drifts slowly. Pitch and roll stay gravity-anchored.
            // A frame still held from an earlier tick is not integrated again.
            if (frame.AccelG is { Length: >= 3 } && frame.GyroDps is { Length: >= 3 } && frame.ReceivedUtc != _lastFrameUtc)
            {
                var t = frame.ReceivedUtc;
                // The first update passes dt = 0, which the solver treats as one short step. After
                // that, dt is the time between the receipt of frames that had both accel and gyro
                // data, not the time between frames on the car.
                var dt = _lastFrameUtc == DateTime.MinValue
                    ? 0.0
                    : (t - _lastFrameUtc).TotalSeconds;
                // Stored before Update, so the inequality check above skips this frame on later
                // ticks. Frames without both arrays never update it, so the next dt spans them.
                _lastFrameUtc = t;
                _orientation.Update(
                    frame.AccelG[0], frame.AccelG[1], frame.AccelG[2],
                    frame.GyroDps[0], frame.GyroDps[1], frame.GyroDps[2], dt);

                // The filter's angles are read back right after the update and shown rounded to
                // whole degrees with sign.
                PitchDeg = _orientation.PitchDeg;
                RollDeg = _orientation.RollDeg;
                YawDeg = _orientation.YawDeg;
                AttitudeText = $"pitch {PitchDeg:+0;-0;0}  roll {RollDeg:+0;-0;0}  yaw {YawDeg:+0;-0;0}";
            }

            // ---- GPS -----------------------------------------------------------
            GpsSats = frame.GpsSats;
            // Twenty satellites fill the bar. For example, 10 satellites give 130.
            SatsW = Clamp01(frame.GpsSats / 20.0) * 260.0;

            // Relational pattern: 4 shows DGPS, while 3 and any value above 4 show 3D FIX in
            // green. 2 is orange. 0, 1 and negatives fall to NO FIX in red.
            switch (frame.GpsFix)
            {
                case >= 3:
                    GpsFixText = frame.GpsFix == 4 ? "DGPS" : "3D FIX";
                    GpsFixBrush = Green;
                    break;
                case 2:
                    GpsFixText = "2D FIX";
                    GpsFixBrush = Orange;
                    break;
                default:
                    GpsFixText = "NO FIX";
                    GpsFixBrush = Red;
                    break;
            }

            // A 2D fix counts as valid, so it also updates the last known position.
            GpsValid = frame.GpsFix >= 2;
            if (GpsValid)
            {
                // Remember the last good fix so the user can still jump to it
                // after a momentary loss.
                _lastGpsLat = frame.GpsLat;
                _lastGpsLon = frame.GpsLon;
                HasLastKnown = true;
                LastKnownText = $"last known  lat {frame.GpsLat:F6}  lon {frame.GpsLon:F6}";
            }

            // Three cases: the live position, a pointer to the last known line, or a no-fix-yet
            // message.
            GpsPosText = GpsValid
                ? $"lat {frame.GpsLat:F6}  lon {frame.GpsLon:F6}"
                : (HasLastKnown ? "no current fix - showing last known below" : "lat -- / lon -- (no fix yet)");

            // Heading here comes from the frame's YawDeg field, not from the orientation filter's
            // yaw. Speed fills the bar at 60 km/h, so 30 km/h gives 130.
            if (GpsValid)
            {
                SpeedText = $"{frame.SpeedKmh:F1} km/h";
                SpeedW = Clamp01(frame.SpeedKmh / 60.0) * 260.0;
                HeadingText = $"{frame.YawDeg:F0} deg";
                HeadingAngle = frame.YawDeg;
            }
            else
            {
                // No position solution yet: these are genuinely not known.
                SpeedText = "-- (no fix)";
                SpeedW = 0;
                HeadingText = "--";
                HeadingAngle = 0;
            }

            // ---- battery / vtx / temp -----------------------------------------
            BatteryText = $"{frame.BatteryV:F2} V";
            // For example, 13.0 V gives 13/26 × 260 = 130. Brush: below 1.0 grey, from 1.0 up to
            // below 3.4 red, and 3.4 or more green, since the comparisons are strict.
            BatteryW = Clamp01(frame.BatteryV / 26.0) * 260.0;
            BatteryBrush = frame.BatteryV < 1.0 ? Grey
                         : frame.BatteryV < 3.4 ? Red
                         : Green;

            VtxText = $"{frame.VtxV:F2} V";
            VtxW = Clamp01(frame.VtxV / 26.0) * 260.0;
            // Same thresholds and scale as the battery, with blue instead of green for a normal
            // reading.
            VtxBrush = frame.VtxV < 1.0 ? Grey
                     : frame.VtxV < 3.4 ? Red
                     : Blue;

            TempText = $"{frame.TempC:F0} C";
            // Checked in order: 0 or below is grey, above 70 red, above 55 orange, otherwise
            // green. For example, 60 and 70 are orange and 70.1 is red.
            TempBrush = frame.TempC <= 0.0 ? Grey
                      : frame.TempC > 70.0 ? Red
                      : frame.TempC > 55.0 ? Orange
                      : Green;

            // ---- status strip --------------------------------------------------
            LowBattBrush = frame.IsLowBattery ? Red : Grey;
            // Each flag maps directly to its strip brush, with no hysteresis, so a flag that
            // toggles between frames flickers.
            GpsLostBrush = frame.IsGpsLost ? Red : Grey;
            GpsRepeatedBrush = frame.IsGpsRepeated ? Orange : Grey;
            LowSignalBrush = frame.IsLowSignal ? Orange : Grey;
            // Rollover comes from the frame's flag, not from the locally computed pitch and roll.
            RolloverBrush = frame.IsRollover ? Red : Grey;
        }

        // Bidirectional needle helper: receives signed value in 'range' and
        // sets the negative or positive thickness such that one of the two is
        // zero and the other tracks |value|/range * HalfTrack.
        private static void SetBi(double value, double range, Action<double> setNeg, Action<double> setPos)
        {
            // The ratio is capped at 1 before scaling. For example, value -3 with range 2 caps to
            // 1, giving 130 on the negative side.
            var mag = Math.Min(1.0, Math.Abs(value) / range) * HalfTrack;
            // Zero takes the positive branch with width 0, so both halves end up zero.
            if (value >= 0)
            {
                setPos(mag);
                setNeg(0);
            }
            else
            {
                setNeg(mag);
                setPos(0);
            }
        }

        /// <summary>
        /// Limits a ratio to 0..1 inclusive before the single bars multiply it by 260.
        /// </summary>
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static Brush Frozen(string hex)
        {
            // The cast unboxes the converter's result as a Color for the brush.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush is immutable and can be shared across threads.
            b.Freeze();
            return b;
        }

        public void Dispose()
        {
            // Stopping the timer ends the ticks, and removing the handler drops the timer's
            // reference to this view model. The receiver is left running, even when this view
            // model started it.
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }
}
