/*
 * Static helpers that turn raw integer axis readings into normalized doubles, shape them and score
 * a calibration. Normalize maps a raw value into 0..1, or -1..1 when bipolar, using the config's
 * Min, Max and Invert. The deadzone, response curve and smoothing methods each take and return
 * plain doubles with no shared state, so callers choose their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Utilities
{
    /// <summary>
    /// Utility functions for hardware calibration logic.
    /// </summary>
    public static class CalibrationHelper
    {
        // ── Axis Normalization ────────────────────────────────────

        public static double Normalize(int rawValue, AxisConfig config, bool bipolar = false)
        {
            // A zero-width range would divide by zero, so it yields 0.
            if (config == null || config.Max == config.Min)
                return 0;

            double normalized;
            if (bipolar)
            {
                double center = (config.Max + config.Min) / 2.0;
                double halfRange = (config.Max - config.Min) / 2.0;
                // Example: Min 0, Max 1000 gives center 500 and halfRange 500, so raw 750 becomes
                // 0.5.
                normalized = (rawValue - center) / halfRange;
            }
            else
            {
                // Example: Min 0, Max 1000, raw 250 gives 0.25.
                normalized = (rawValue - config.Min) / (double)(config.Max - config.Min);
            }

            if (config.Invert)
                normalized = bipolar ? -normalized : 1.0 - normalized;

            // Clamping absorbs raw values outside Min..Max.
            return Math.Clamp(normalized, bipolar ? -1.0 : 0, 1.0);
        }

        // ── Response Curves ───────────────────────────────────────

        public static double ApplyResponseCurve(double value, double curve = 1.0)
        {
            // A non-positive exponent falls back to linear.
            if (curve <= 0) curve = 1.0;
            double sign = Math.Sign(value);
            double abs = Math.Abs(value);
            // Sign is restored so the curve is symmetric: -0.5 with curve 2 gives -0.25.
            return sign * Math.Pow(abs, curve);
        }

        // ── Deadzone ──────────────────────────────────────────────

        public static double ApplyDeadzone(double value, double deadzone, bool bipolar = false)
        {
            // The 0.9 cap keeps the divisor below at least 0.1.
            deadzone = Math.Clamp(deadzone, 0, 0.9);
            double sign = Math.Sign(value);
            double abs = Math.Abs(value);
            if (abs < deadzone) return 0;
            // Example: deadzone 0.2, value 0.6 gives 0.4 / 0.8 = 0.5; unipolar mode drops the
            // sign.
            double adjusted = (abs - deadzone) / (1.0 - deadzone);
            return bipolar ? sign * adjusted : adjusted;
        }

        // ── Inversion Detection ───────────────────────────────────

        public static bool ShouldInvert(int centerValue, int leftValue, int rightValue)
            => leftValue > centerValue;

        // ── Signal Quality ────────────────────────────────────────

        public static double CalculateCalibrationQuality(AxisConfig config, List<int> sampleValues)
        {
            if (config == null || sampleValues == null || sampleValues.Count == 0)
                return 0;

            double score = 100.0;
            int minRaw = sampleValues.Min();
            int maxRaw = sampleValues.Max();
            int range = config.Max - config.Min;
            int actualRange = maxRaw - minRaw;

            if (range == 0) return 0;

            double coverage = (double)actualRange / range;
            // Example: coverage 0.6 subtracts 20.
            if (coverage < 0.8) score -= (1.0 - coverage) * 50;

            if (minRaw < config.Min || maxRaw > config.Max) score -= 30;

            double mean = sampleValues.Average();
            // Population variance below 1000 is treated as too little movement.
            if (sampleValues.Sum(v => Math.Pow(v - mean, 2)) / sampleValues.Count < 1000)
                score -= 20;

            return Math.Clamp(score, 0, 100);
        }

        // ── Smoothing ────────────────────────────────────────────

        public static double SmoothValue(double currentValue, double previousValue,
                                          double smoothingFactor = 0.3)
        {
            // Example: previous 0, current 1, factor 0.3 gives 0.3.
            return previousValue + smoothingFactor * (currentValue - previousValue);
        }
    }
}
