/*
 * Limits throttle and brake for non-Pro licenses. A 60-second grace budget is counted down from
 * clock time between Apply calls. After it runs out, each burst of input is allowed for a
 * shrinking number of seconds before both outputs are forced to zero for a cooldown that grows
 * every cycle. BeginSessionIfNeeded and OnLoopStopped bracket a session, and Apply runs once per
 * loop tick. LoadStateFromConfig restores grace and cycle count from AppConfig, and
 * PersistIfNeeded writes them back with a SHA-256 hash through the save delegate. Pro licenses
 * pass inputs through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Limited is true on every tick after grace has run out, even when the inputs pass unchanged;
    /// Status is null only on the pass-through path.
    /// </summary>
    public readonly struct DemoLimitResult
    {
        public double Throttle { get; init; }
        public double Brake { get; init; }
        public bool Limited { get; init; }
        public string? Status { get; init; }
    }

    public sealed class DemoLimiterService
    {
        private const double DemoGraceSeconds = 60;
        /// <summary>
        /// Cooldown grows by half a second per cycle: accumulated cooldown is cycle count × 0.5.
        /// </summary>
        private const double CooldownPenaltyFactor = 0.5;
        /// <summary>
        /// The allowed burst length in seconds is 1 − cycles × 0.05, never below 0.5; four cycles
        /// give 0.8 s, and ten or more give 0.5 s.
        /// </summary>
        private const double FactorPenaltyPerCycle = 0.05;
        private const double HardFloorFactor = 0.5;
        /// <summary>
        /// Throttle and brake both at or below 0.03 count as idle input.
        /// </summary>
        private const double ActiveThreshold = 0.03;
        private const double PersistenceIntervalSeconds = 2;
        private const string IntegritySalt = "DEMO_LIMITER_SALT_PLACEHOLDER";

        private readonly AppConfig _config;
        private readonly Action _saveConfig;
        private readonly ILicenseState _license;
        private Func<DateTime> _clock = static () => DateTime.UtcNow;
        private DateTime _sessionStartedAtUtc = DateTime.MinValue;
        private DateTime _lastLoopTimestampUtc = DateTime.MinValue;
        private DateTime _lastPersistedAtUtc = DateTime.MinValue;
        private bool _propulsionActive;
        private bool _cooldownActive;
        private double _graceRemainingSeconds = DemoGraceSeconds;
        private DateTime _propulsionStartedAtUtc = DateTime.MinValue;
        private double _accumulatedCooldownSeconds;
        private int _cycleCount;
        private DateTime _demoBlockedUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Replaceable from inside the assembly so time can be driven without waiting on the real
        /// clock.
        /// </summary>
        internal Func<DateTime> Clock
        {
            get => _clock;
            set => _clock = value;
        }

        public DemoLimiterService(AppConfig config, Action saveConfig, ILicenseState license)
        {
            _config = config;
            _saveConfig = saveConfig;
            _license = license;
        }

        private bool IsPro => _license.IsProVersion;

        /// <summary>
        /// For Pro, stored limiter state is reset in memory. Otherwise only session timing
        /// restarts, and grace and cycle count carry over.
        /// </summary>
        public void BeginSessionIfNeeded()
        {
            if (IsPro)
            {
                ResetState();
                return;
            }

            ResetSessionState();
            _sessionStartedAtUtc = Clock();
            _lastLoopTimestampUtc = _sessionStartedAtUtc;
        }

        /// <summary>
        /// The forced persist runs before the session reset, so grace consumed during the session
        /// is written out.
        /// </summary>
        public void OnLoopStopped()
        {
            if (!IsPro)
            {
                PersistIfNeeded(force: true);
            }

            ResetSessionState();
        }

        /// <summary>
        /// Restores full grace and zero cycles, then forces a persist; the persist returns early
        /// for Pro.
        /// </summary>
        public void ResetState()
        {
            _graceRemainingSeconds = DemoGraceSeconds;
            _cycleCount = 0;
            _accumulatedCooldownSeconds = 0;
            _demoBlockedUntilUtc = DateTime.MinValue;
            _lastPersistedAtUtc = DateTime.MinValue;
            PersistIfNeeded(force: true);
            ResetSessionState();
        }

        private void ResetSessionState()
        {
            _sessionStartedAtUtc = DateTime.MinValue;
            _lastLoopTimestampUtc = DateTime.MinValue;
            _propulsionActive = false;
            _propulsionStartedAtUtc = DateTime.MinValue;
            _cooldownActive = false;
        }

        /// <summary>
        /// On a hash mismatch, grace drops to zero and the cycle count becomes at least 8. A stored
        /// 3 becomes 8, giving a 0.6 s burst and a 4 s cooldown. The timestamp is set before
        /// persisting, and errors from logging or persisting are swallowed so loading finishes.
        /// </summary>
        public void LoadStateFromConfig()
        {
            if (!HasValidIntegrity())
            {
                _graceRemainingSeconds = 0d;
                _cycleCount = Math.Max(8, _config.DemoLimiterCycleCount);
                _accumulatedCooldownSeconds = _cycleCount * CooldownPenaltyFactor;
                _config.DemoLimiterLastUpdatedUtc = Clock();
                try
                {
                    LogService.LogInfo("Demo limiter state integrity check failed; forcing trial exhausted state");
                    PersistIfNeeded(force: true);
                }
                catch
                {
                }
                return;
            }

            // Clamps stored grace into 0 to 60 seconds; for example, −5 becomes 0 and 90 becomes
            // 60.
            _graceRemainingSeconds = Math.Clamp(_config.DemoLimiterGraceRemainingSeconds, 0, DemoGraceSeconds);
            _cycleCount = Math.Max(0, _config.DemoLimiterCycleCount);
            // Cooldown is derived from the cycle count rather than stored separately.
            _accumulatedCooldownSeconds = _cycleCount * CooldownPenaltyFactor;
        }

        public DemoLimitResult Apply(double throttle, double brake, bool sendEnabled, bool propulsionHealthy)
        {
            // The pass-through path consumes no grace and does not update the loop timestamp.
            if (IsPro || !sendEnabled || !propulsionHealthy)
            {
                return new DemoLimitResult
                {
                    Throttle = throttle,
                    Brake = brake,
                    Limited = false,
                    Status = null
                };
            }

            // Starts a session lazily when Apply is called without a prior BeginSessionIfNeeded.
            if (_sessionStartedAtUtc == DateTime.MinValue)
            {
                _sessionStartedAtUtc = Clock();
                _lastLoopTimestampUtc = _sessionStartedAtUtc;
            }

            var now = Clock();
            if (_lastLoopTimestampUtc != DateTime.MinValue)
            {
                // Elapsed time is floored at zero, so a clock moving backwards never adds grace.
                var elapsedSeconds = Math.Max(0d, (now - _lastLoopTimestampUtc).TotalSeconds);
                _graceRemainingSeconds = Math.Max(0d, _graceRemainingSeconds - elapsedSeconds);
            }
            _lastLoopTimestampUtc = now;

            // Before grace expires: no limiting, no cooldown/recovery tracking.
            if (_graceRemainingSeconds > 0)
            {
                _cooldownActive = false;
                _propulsionActive = false;
                PersistIfNeeded(force: false);

                return new DemoLimitResult
                {
                    Throttle = throttle,
                    Brake = brake,
                    Limited = false,
                    Status = $"Demo grace {_graceRemainingSeconds:0.0}s remaining"
                };
            }

            var inputIsIdle = throttle <= ActiveThreshold && brake <= ActiveThreshold;
            var effectiveFactor = CalculateCurrentFactor();

            // While cooling down, outputs stay at zero until input is idle and the block time has
            // passed. Even the releasing tick returns zeros.
            if (_cooldownActive)
            {
                throttle = 0;
                brake = 0;

                if (!inputIsIdle)
                {
                    PersistIfNeeded(force: false);
                    return BuildLimitedResult(throttle, brake, "Demo limiter cooling down");
                }

                if (now < _demoBlockedUntilUtc)
                {
                    var blockedRemaining = Math.Max(0d, (_demoBlockedUntilUtc - now).TotalSeconds);
                    PersistIfNeeded(force: false);
                    return BuildLimitedResult(throttle, brake, $"Demo limiter restart blocked {blockedRemaining:0.0}s");
                }

                _cooldownActive = false;
                _propulsionActive = false;
                _propulsionStartedAtUtc = DateTime.MinValue;
                PersistIfNeeded(force: false);
                return BuildLimitedResult(throttle, brake, $"Demo limiter factor {_cycleCount}");
            }

            if (inputIsIdle)
            {
                _propulsionActive = false;
                _propulsionStartedAtUtc = DateTime.MinValue;
                PersistIfNeeded(force: false);
                return BuildLimitedResult(throttle, brake, $"Demo limiter factor {effectiveFactor:0.00} | cooldown {_accumulatedCooldownSeconds:0.00}s");
            }

            // The burst timer starts on the first non-idle tick after idle or cooldown.
            if (!_propulsionActive)
            {
                _propulsionActive = true;
                _propulsionStartedAtUtc = now;
            }

            var propulsedSeconds = (now - _propulsionStartedAtUtc).TotalSeconds;
            // Example: with 2 prior cycles the factor is 0.9. After 0.9 s of continuous input, the
            // cycle count becomes 3, accumulated cooldown becomes 1.5 s, and restart is blocked
            // until now + 1.5 s.
            if (propulsedSeconds >= effectiveFactor)
            {
                throttle = 0;
                brake = 0;
                _cooldownActive = true;
                _propulsionActive = false;
                _propulsionStartedAtUtc = DateTime.MinValue;
                _cycleCount++;
                _accumulatedCooldownSeconds += CooldownPenaltyFactor;
                _demoBlockedUntilUtc = now.AddSeconds(_accumulatedCooldownSeconds);
                PersistIfNeeded(force: false);
                return BuildLimitedResult(throttle, brake, $"Demo limiter cooldown {_accumulatedCooldownSeconds:0.00}s");
            }

            var remainingUntilCooldown = Math.Max(0d, effectiveFactor - propulsedSeconds);
            PersistIfNeeded(force: false);
            return BuildLimitedResult(
                throttle,
                brake,
                $"Demo limiter {remainingUntilCooldown:0.0}s remaining");
        }

        private static DemoLimitResult BuildLimitedResult(double throttle, double brake, string status)
        {
            return new DemoLimitResult
            {
                Throttle = throttle,
                Brake = brake,
                Limited = true,
                Status = status
            };
        }

        private double CalculateCurrentFactor()
        {
            return Math.Clamp(1 - _cycleCount * FactorPenaltyPerCycle, HardFloorFactor, 1);
        }

        /// <summary>
        /// Recomputes the hash from the three stored fields and compares it case-insensitively with
        /// the stored hex string.
        /// </summary>
        private bool HasValidIntegrity()
        {
            if (string.IsNullOrWhiteSpace(_config.DemoLimiterIntegrityHash))
            {
                return true;
            }

            var expectedHash = CreateIntegrityHash(_config.DemoLimiterGraceRemainingSeconds, _config.DemoLimiterCycleCount, _config.DemoLimiterLastUpdatedUtc);
            return string.Equals(expectedHash, _config.DemoLimiterIntegrityHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the salt, grace rounded to three decimals, cycle count and timestamp ticks ("0"
        /// when null) with pipes in invariant culture, then returns uppercase hex SHA-256. The
        /// fixed rounding and culture make a saved hash recompute identically on load.
        /// </summary>
        private static string CreateIntegrityHash(double graceRemainingSeconds, int cycleCount, DateTime? lastUpdatedUtc)
        {
            var payload = string.Join('|',
                IntegritySalt,
                Math.Round(graceRemainingSeconds, 3).ToString(System.Globalization.CultureInfo.InvariantCulture),
                cycleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                lastUpdatedUtc?.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0");

            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Throttled to one write per two seconds unless forced; the initial MinValue timestamp
        /// makes the first call always write. The hash is computed from the values just stored, so
        /// the two match. The timestamp advances only after a successful save, so a failure is
        /// attempted again on the next call.
        /// </summary>
        private void PersistIfNeeded(bool force = false)
        {
            if (IsPro)
            {
                return;
            }

            var now = Clock();
            if (!force && (now - _lastPersistedAtUtc).TotalSeconds < PersistenceIntervalSeconds)
            {
                return;
            }

            _config.DemoLimiterGraceRemainingSeconds = Math.Clamp(_graceRemainingSeconds, 0, DemoGraceSeconds);
            _config.DemoLimiterCycleCount = Math.Max(0, _cycleCount);
            _config.DemoLimiterLastUpdatedUtc = now;
            _config.DemoLimiterIntegrityHash = CreateIntegrityHash(
                _config.DemoLimiterGraceRemainingSeconds,
                _config.DemoLimiterCycleCount,
                _config.DemoLimiterLastUpdatedUtc);
            try
            {
                _saveConfig();
                _lastPersistedAtUtc = now;
            }
            catch (Exception ex)
            {
                LogService.LogError("Demo limiter state save failed", ex);
            }
        }
    }
}
