/*
 * Polls the current input profile's steering, throttle, brake and button inputs on a background
 * thread. Each tick waits about 10 ms after the previous one, rereads the profile, normalizes each
 * axis with its calibration and curves, and stores the results in the public properties. It then
 * raises events on the reader thread: health changes first, then the three inputs, then shift
 * presses. StartReading and StopReading share _loopLock, so one thread at most is running. A read
 * error is logged and the loop goes on.
 */
using System;
using System.Threading;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Utilities;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Reads the wheel, pedals and buttons of the current input profile on its own thread and
    /// publishes them normalized to 0..1 with the profile's calibration and curves applied.
    /// </summary>
    public class InputReadingService
    {
        /// <summary>
        /// The wait comes after each tick, so the tick's own run time adds to it and the rate stays
        /// below 100 per second.
        /// </summary>
        private const int ReadIntervalMs = 10;
        private const int StopWaitMs = 1000;
        /// <summary>
        /// Reported while the steering axis cannot be read.
        /// </summary>
        private const double SteeringRest = 0.5;

        private readonly DirectInputService _input;
        private readonly AppConfig _config;
        /// <summary>
        /// Guards only start and stop. ReadOnce runs outside it, on the reader thread.
        /// </summary>
        private readonly object _loopLock = new object();
        private CancellationTokenSource? _cts;
        private Thread? _thread;
        private bool _backgroundMode;

        // Null until the first tick after StartReading, so that tick always reports the health.
        private (bool Steering, bool Propulsion)? _publishedHealth;
        /// <summary>
        /// Button states from the previous tick, kept so that a held button fires its shift event
        /// only once.
        /// </summary>
        private bool _shiftUpWasPressed;
        private bool _shiftDownWasPressed;

        /// <summary>Steering position, 0 full left, 0.5 centre, 1 full right.</summary>
        public double SteeringInput { get; private set; } = SteeringRest;
        public double ThrottleInput { get; private set; }
        public double BrakeInput { get; private set; }

        /// <summary>
        /// How far the raw steering reading lies beyond its calibrated end, as a fraction of the
        /// calibrated span (0 inside the range, at most 1).
        /// </summary>
        public double SteeringOverrun { get; private set; }

        public bool IsSteeringInputHealthy { get; private set; }
        public bool IsPropulsionInputHealthy { get; private set; }
        public bool IsArmingButtonPressed { get; private set; }

        /// <summary>
        /// Arguments are steering, throttle and brake, in that order. It is raised on every tick,
        /// even when nothing changed.
        /// </summary>
        public event Action<double, double, double>? InputsUpdated;
        public event Action? InputHealthChanged;
        public event Action? ShiftUpPressed;
        public event Action? ShiftDownPressed;

        public InputReadingService(DirectInputService input, AppConfig config)
        {
            _input = input;
            _config = config;
        }

        public void StartReading()
        {
            lock (_loopLock)
            {
                // A second start while the loop runs does nothing.
                if (_thread != null)
                {
                    return;
                }

                _publishedHealth = null;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                // The loop gets its own token, so a later restart's new source cannot keep this
                // thread alive.
                _thread = new Thread(() => ReadLoop(token))
                {
                    IsBackground = true,
                    Name = "Input Reader"
                };
                _thread.Start();
            }
        }

        /// <summary>
        /// Ends the loop and waits (up to a second) for its last tick, so no event is raised after
        /// this returns.
        /// </summary>
        public void StopReading()
        {
            lock (_loopLock)
            {
                if (_thread == null)
                {
                    return;
                }

                _cts?.Cancel();
                // A handler on the reader thread may call this. Joining itself would only wait out
                // the timeout, and that loop ends once the current tick returns.
                if (_thread != Thread.CurrentThread)
                {
                    _thread.Join(StopWaitMs);
                }
                _cts?.Dispose();
                _cts = null;
                _thread = null;
            }
        }

        /// <summary>
        /// Reading goes on while the window is in the background; the devices are re-acquired on
        /// each switch so they keep delivering input under the new focus.
        /// </summary>
        public void SetBackgroundMode(bool background)
        {
            // Devices are reacquired only on an actual change of mode.
            if (_backgroundMode == background)
            {
                return;
            }

            _backgroundMode = background;
            _input.ForceReacquireAllDevices();
        }

        private void ReadLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    ReadOnce();
                }
                catch (Exception ex)
                {
                    // The error is logged under a throttling key and the loop goes on, so one bad
                    // tick does not stop reading.
                    LogService.LogThrottled("input_reading_loop", "InputReadingService: Error in read loop: " + ex.Message, 15);
                }

                // Waiting on the token's handle returns at once on cancel, so StopReading does not
                // sit out the interval.
                token.WaitHandle.WaitOne(ReadIntervalMs);
            }
        }

        private void ReadOnce()
        {
            // The profile is read anew on each tick, so a profile switch takes effect on the next
            // tick.
            var profile = _config.CurrentInputProfile;

            var steeringAxis = profile.SteeringAxis;
            // A failed read keeps steering at 0.5 and overrun at 0 and marks steering unhealthy.
            var steeringHealthy = _input.TryReadAxis(steeringAxis.DeviceGuid, steeringAxis.AxisName, out var steeringRaw);
            double steering = SteeringRest;
            double overrun = 0;
            if (steeringHealthy)
            {
                steering = ApplySteeringCurve(Normalize(steeringRaw, steeringAxis), steeringAxis.Expo);
                overrun = Overrun(steeringRaw, steeringAxis);
            }

            var throttleAxis = profile.ThrottleAxis;
            var brakeAxis = profile.BrakeAxis;
            var throttleOk = _input.TryReadAxis(throttleAxis.DeviceGuid, throttleAxis.AxisName, out var throttleRaw);
            var brakeOk = _input.TryReadAxis(brakeAxis.DeviceGuid, brakeAxis.AxisName, out var brakeRaw);
            // Both pedals must read. If either fails, throttle and brake are both 0.
            var propulsionHealthy = throttleOk && brakeOk;
            double throttle = 0;
            double brake = 0;
            if (propulsionHealthy)
            {
                throttle = ApplyPedalCurve(Normalize(throttleRaw, throttleAxis), throttleAxis);
                brake = ApplyPedalCurve(Normalize(brakeRaw, brakeAxis), brakeAxis);
            }

            // Each property is set on its own, so a reader on another thread may see values from
            // two different ticks.
            SteeringInput = steering;
            SteeringOverrun = overrun;
            ThrottleInput = throttle;
            BrakeInput = brake;
            IsSteeringInputHealthy = steeringHealthy;
            IsPropulsionInputHealthy = propulsionHealthy;

            IsArmingButtonPressed = IsPressed(profile.ArmingButton);
            var shiftUp = IsPressed(profile.ShiftUpButton);
            var shiftDown = IsPressed(profile.ShiftDownButton);
            // True only on the tick where the button goes from released to pressed.
            var shiftUpEdge = shiftUp && !_shiftUpWasPressed;
            var shiftDownEdge = shiftDown && !_shiftDownWasPressed;
            _shiftUpWasPressed = shiftUp;
            _shiftDownWasPressed = shiftDown;

            var health = (steeringHealthy, propulsionHealthy);
            // A null _publishedHealth differs from any tuple, so the first tick after start always
            // raises the event.
            if (_publishedHealth != health)
            {
                _publishedHealth = health;
                InputHealthChanged?.Invoke();
            }

            InputsUpdated?.Invoke(steering, throttle, brake);
            if (shiftUpEdge) ShiftUpPressed?.Invoke();
            if (shiftDownEdge) ShiftDownPressed?.Invoke();
        }

        /// <summary>
        /// A config with no device or a negative index counts as released, and the device is never
        /// queried.
        /// </summary>
        private bool IsPressed(ButtonConfig button)
            => button.IsValid() && _input.IsButtonPressed(button.DeviceGuid, button.ButtonIndex);

        private static double Normalize(int raw, AxisConfig axis)
        {
            if (axis.AxisType != AxisType.XboxTrigger)
            {
                return CalibrationHelper.Normalize(raw, axis);
            }

            // Trigger axis (one axis for both pedals): the centre reads 0 and the end of the selected
            // half (upper or lower) reads 1.
            double pos = (double)(raw - axis.Min) / (axis.Max - axis.Min);
            // Example with Min 0 and Max 65535: raw 49151 gives pos about 0.75, so 0.5 on the
            // upper half. The lower half gives -0.5, which is clamped to 0.
            double res = axis.IsUpper ? (pos - 0.5) / 0.5 : (0.5 - pos) / 0.5;
            return Math.Clamp(res, 0.0, 1.0);
        }

        /// <summary>Centre-symmetric expo around 0.5; steering gets no dead zone.</summary>
        private static double ApplySteeringCurve(double value, double expo)
        {
            // Maps 0..1 to -1..1 and applies the curve with exponent 1 + expo, then maps back.
            // Because the curve works on the centred value, 0.5 stays at 0.5.
            if (Math.Abs(expo) <= 0.01)
            {
                return value;
            }

            var centered = CalibrationHelper.ApplyResponseCurve((value - 0.5) * 2.0, 1.0 + expo);
            return Math.Clamp(centered / 2.0 + 0.5, 0.0, 1.0);
        }

        private static double ApplyPedalCurve(double value, AxisConfig axis)
        {
            // The dead zone comes before the curve, and only the final value is clamped to 0..1.
            if (axis.DeadZone > 0.01)
            {
                value = CalibrationHelper.ApplyDeadzone(value, axis.DeadZone);
            }

            if (Math.Abs(axis.Expo) > 0.01)
            {
                value = CalibrationHelper.ApplyResponseCurve(value, 1.0 + axis.Expo);
            }

            return Math.Clamp(value, 0.0, 1.0);
        }

        private static double Overrun(int raw, AxisConfig axis)
        {
            // Min and Max may be stored in either order. Equal ends return 0, so there is no
            // division by zero.
            int low = Math.Min(axis.Min, axis.Max);
            int high = Math.Max(axis.Min, axis.Max);
            if (high == low)
            {
                return 0;
            }

            // Example with Min 1000 and Max 3000: raw 3500 is 500 beyond the 2000 span, giving
            // 0.25.
            int beyond = raw > high ? raw - high : raw < low ? low - raw : 0;
            return Math.Clamp(beyond / (double)(high - low), 0.0, 1.0);
        }
    }
}
