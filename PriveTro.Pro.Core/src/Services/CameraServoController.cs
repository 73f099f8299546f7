using System;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Camera servo model: a virtual servo that follows pan buttons or steering with
    /// finite speed (no teleporting).
    /// Positions are in microseconds.
    /// </summary>
    public sealed class CameraServoController
    {
        public const int MinUs = 900;
        public const int MaxUs = 2100;

        /// <summary>
        /// NaN marks "never updated"; the first Update starts the servo at the rest position rather
        /// than jumping from zero.
        /// </summary>
        private double _currentUs = double.NaN;
        private DateTime _lastUpdate = DateTime.MinValue;
        private DateTime _previewUntil = DateTime.MinValue;
        private int _previewUs;
        private static readonly TimeSpan PreviewDuration = TimeSpan.FromSeconds(1.5);

        /// <summary>Current simulated servo position in microseconds.</summary>
        public double PositionUs => _currentUs;

        /// <summary>
        /// A preview overrides buttons and steering until it expires 1.5 seconds after nowUtc.
        /// </summary>
        public void Preview(int us, DateTime nowUtc)
        {
            _previewUs = Clamp(us);
            _previewUntil = nowUtc + PreviewDuration;
        }

        /// <param name="steering">Current steering value in [-1, 1] (0 = centered).</param>
        public int Update(CameraServoConfig cfg, bool leftHeld, bool rightHeld, DateTime nowUtc, double steering = 0)
        {
            var rest = Clamp(cfg.RestUs);
            int targetUs;
            if (nowUtc < _previewUntil)
                targetUs = _previewUs;
            else if (leftHeld && !rightHeld)
                targetUs = Clamp(cfg.LeftUs);
            else if (rightHeld && !leftHeld)
                targetUs = Clamp(cfg.RightUs);
            else
            {
                // Follow steering: positive strength moves towards the right position,
                // negative strength towards the left position, zero stays at rest.
                var strength = Math.Clamp(steering, -1.0, 1.0) * Math.Clamp(cfg.FollowSteeringPercent, -100, 100) / 100.0;
                // Interpolates between rest and an end point, e.g. rest 1500, right 2000, steering
                // 0.5 at 100% gives 1750.
                targetUs = (int)Math.Round(strength >= 0
                    ? rest + strength * (Clamp(cfg.RightUs) - rest)
                    : rest + (-strength) * (Clamp(cfg.LeftUs) - rest));
            }

            if (double.IsNaN(_currentUs))
            {
                _currentUs = rest;
                _lastUpdate = nowUtc;
            }
            var dtSeconds = (nowUtc - _lastUpdate).TotalSeconds;
            _lastUpdate = nowUtc;
            // Clock jumps backwards or gaps over half a second produce no movement this tick, so a
            // stall cannot cause a sudden jump.
            if (dtSeconds < 0 || dtSeconds > 0.5)
                dtSeconds = 0;

            // The servo travels the full range over TravelSeconds (its natural speed).
            var rangeUs = Math.Max(50, Math.Abs(Clamp(cfg.RightUs) - Clamp(cfg.LeftUs)));
            var travelSeconds = Math.Clamp(cfg.TravelSeconds, 0.05, 10.0);
            // For example, a range of 1000 µs with 2 s travel and a 20 ms tick allows 10 µs per
            // step.
            var maxStep = rangeUs / travelSeconds * dtSeconds;

            var delta = targetUs - _currentUs;
            // Snaps onto the target when within one step so the position does not overshoot.
            if (Math.Abs(delta) <= maxStep)
                _currentUs = targetUs;
            else
                _currentUs += Math.Sign(delta) * maxStep;

            return (int)Math.Round(_currentUs);
        }

        public static int Clamp(int us) => Math.Clamp(us, MinUs, MaxUs);

        public static bool IsAllowedChannel(int channel)
        {
            // Accepts channels 4 through 12 except 5.
            return channel >= 4 && channel <= 12 && channel != 5;
        }
    }
}
