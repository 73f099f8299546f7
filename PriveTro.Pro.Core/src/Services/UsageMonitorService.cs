/*
 * Tracks how many minutes a relay connection stays up on each UTC day, stores the totals in the
 * shared AppConfig dictionary keyed by yyyy-MM-dd, and raises WarningRequested when at least four
 * days reach 120 minutes. The host calls SetConnected on every connection change and Tick
 * periodically, and both add the elapsed time to the current day through AccumulateSeconds. Each
 * save trims old days and stores a SHA-256 hash of the totals plus machine details, which the
 * constructor checks once. ReportAsync posts the summed totals and ignores the response and any
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// 监控实际连接时长并按需上报服务器；满足判据时请求弹出提示。
    /// </summary>
    public class UsageMonitorService
    {
        private const double CHECKPOINT_MIN = 2.0;
        private const int BILLABLE_DAY_MIN = 4;
        /// <summary>
        /// Minimum gap between two WarningRequested events, measured from the last warning raised.
        /// </summary>
        private static readonly TimeSpan WARN_COOLDOWN = TimeSpan.FromMinutes(30);
        /// <summary>
        /// One client is shared by every instance; a request that runs past 15 seconds fails and is
        /// swallowed in ReportAsync.
        /// </summary>
        private static readonly HttpClient HttpClientInstance = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly AppConfig _cfg;
        private readonly Action _persist;
        private readonly ILicenseState _store;
        private readonly Func<bool> _commercialActive;
        /// <summary>
        /// Time accrues only between SetConnected(true) and SetConnected(false), because Tick
        /// returns at once while this is false.
        /// </summary>
        private bool _relayActive;

        /// <summary>仅在 Pro 版本下计量与提示</summary>
        private bool _enabled => _store.IsProVersion;

        public event Action? WarningRequested;

        /// <summary>
        /// Start of the span not yet added to the day totals; MinValue means no span has started,
        /// so AccumulateSeconds only sets it.
        /// </summary>
        private DateTime _lastTickUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue lets the first warning pass the cooldown at once.
        /// </summary>
        private DateTime _lastWarnUtcAny = DateTime.MinValue;
        /// <summary>
        /// Time of the last save; non-final saves within 30 seconds of it are skipped.
        /// </summary>
        private DateTime _lastReportUtc = DateTime.MinValue;

        public UsageMonitorService(AppConfig cfg, Action persist, ILicenseState store, Func<bool> commercialActive)
        {
            _cfg = cfg;
            _persist = persist;
            _store = store;
            _commercialActive = commercialActive;
            // The dictionary must exist before CheckIntegrityOnStart enumerates it.
            if (_cfg.UsageDailyMinutes == null) _cfg.UsageDailyMinutes = new Dictionary<string, double>();
            CheckIntegrityOnStart();
        }

        /// <summary>连接状态变化</summary>
        public void SetConnected(bool connected)
        {
            // Repeated calls with the same state are ignored, so a span is not closed twice.
            if (connected == _relayActive) return;
            // 上个状态段的时长先收尾
            if (_relayActive) AccumulateSeconds();
            _relayActive = connected;
            // Restarts the span at each change; the next connect overwrites it again, so time
            // spent disconnected is never counted.
            _lastTickUtc = DateTime.UtcNow;

            if (connected)
            {
                CheckAndWarn();
            }
            else
            {
                // A disconnect always saves, bypassing the 30-second throttle.
                MaybePersist(isFinal: true);
            }
        }

        /// <summary>主 UI 周期 Tick：累计时长、按间隔保存并检查判据</summary>
        public void Tick()
        {
            if (!_relayActive) return;
            AccumulateSeconds();                 // 收尾到最新状态
            MaybePersist(isFinal: false);        // 按间隔保存
            CheckAndWarn();
        }

        /// <summary>单日使用时长 ≥ 120 分钟的天数达到 4 天</summary>
        public bool IsAbuseConditionMet()
        {
            // For example, day totals of 130, 200, 120, 125 and 50 give four days at or above 120
            // and return true.
            return _cfg.UsageDailyMinutes.Count(kv => kv.Value >= 120) >= 4;
        }

        // ================= 上报 =================

        public async Task ReportAsync(string licenseKey, string machineId, int productId, string appVersion)
        {
            if (!_enabled) return;
            // Returns silently when not Pro or without a key and machine id.
            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(machineId)) return;
            try
            {
                double totalMin = 0;
                int distinctDays = 0;
                int billableDays = 0;
                // distinctDays counts days with any time; billableDays uses the same 120-minute
                // threshold as IsAbuseConditionMet.
                foreach (var kv in _cfg.UsageDailyMinutes)
                {
                    totalMin += kv.Value;
                    if (kv.Value > 0) distinctDays++;
                    if (kv.Value >= 120) billableDays++;
                }

                // A null appVersion is sent as 1.0.0.
                var payload = JsonConvert.SerializeObject(new
                {
                    license_key = licenseKey,
                    machine_id = machineId,
                    product_id = productId,
                    total_minutes = totalMin,
                    distinct_days = distinctDays,
                    billable_days = billableDays,
                    app_version = appVersion ?? "1.0.0"
                });
                // The response is disposed without reading its status or body.
                using (var content = new StringContent(payload, Encoding.UTF8, "application/json"))
                using (var r = await HttpClientInstance.PostAsync(ApiEndpoints.PRO + "/license/usage", content).ConfigureAwait(false))
                {
                    // 仅上报数据，不处理返回结果。
                }
            }
            catch { /* 网络问题静默 */ }
        }

        // ================= 内部：计量与判据 =================

        private void AccumulateSeconds()
        {
            DateTime now = DateTime.UtcNow;

            // Outside Pro the span start still moves forward, so that time is never added later.
            if (!_enabled)
            {
                _lastTickUtc = now;
                return;
            }

            if (_lastTickUtc == DateTime.MinValue)
            {
                _lastTickUtc = now;
                return;
            }

            double elapsedMin = (now - _lastTickUtc).TotalMinutes;
            _lastTickUtc = now;

            // Gaps that are not positive or exceed 60 minutes are dropped, not clamped; the span
            // start has already moved, so that time is lost.
            if (elapsedMin <= 0 || elapsedMin > 60)
            {
                return;
            }

            // The whole span goes to the current UTC day: a span from 23:50 to 00:10 adds 20
            // minutes to the new day.
            string day = DayKey(now);
            double prev = 0;
            _cfg.UsageDailyMinutes.TryGetValue(day, out prev);
            _cfg.UsageDailyMinutes[day] = prev + elapsedMin;
            _cfg.UsageLastUpdatedUtc = now;
        }

        private void CheckAndWarn()
        {
            if (!_enabled) return;
            // 【商用授权覆盖】商用授权激活中 → 提示完全停止、规则作废
            if (_commercialActive()) return;
            if (!IsAbuseConditionMet()) return;
            // The warning fires on the first check where the rule holds and 30 minutes have passed
            // since the previous warning.
            if (DateTime.UtcNow - _lastWarnUtcAny < WARN_COOLDOWN) return;
            _lastWarnUtcAny = DateTime.UtcNow;
            // Subscriber exceptions are swallowed so metering continues.
            try { WarningRequested?.Invoke(); } catch { }
        }

        private void MaybePersist(bool isFinal)
        {
            DateTime now = DateTime.UtcNow;
            if (!isFinal)
            {
                if ((now - _lastReportUtc).TotalSeconds < 30) return;
            }
            _lastReportUtc = now;

            // Trimming runs before hashing so the stored hash matches the saved dictionary.
            CleanupOldDays();
            _cfg.UsageIntegrityHash = ComputeIntegrity();
            try { _persist(); } catch { }
        }

        private void CleanupOldDays()
        {
            // Trims only above 200 stored days, then removes days older than 120 days before
            // today's UTC date; keys that fail to parse are kept.
            if (_cfg.UsageDailyMinutes.Count <= 200) return;
            DateTime cutoff = DateTime.UtcNow.Date.AddDays(-120);
            foreach (string key in _cfg.UsageDailyMinutes.Keys.ToList())
            {
                DateTime d;
                if (DateTime.TryParse(key, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                    && d < cutoff)
                {
                    _cfg.UsageDailyMinutes.Remove(key);
                }
            }
        }

        private void CheckIntegrityOnStart()
        {
            // A missing hash is not checked.
            if (string.IsNullOrEmpty(_cfg.UsageIntegrityHash)) return;
            if (ComputeIntegrity() != _cfg.UsageIntegrityHash)
            {
                // A mismatch is only logged; the stored totals stay as they are.
                LogService.LogInfo("[PIRATE] Local copy usage record was externally modified - server-side abuse rule applies.");
            }
        }

        private static string DayKey(DateTime utc) => utc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        private string ComputeIntegrity()
        {
            var sb = new StringBuilder();
            // Ordinal key order and invariant number formatting make the hashed text independent
            // of dictionary order and culture.
            foreach (var kv in _cfg.UsageDailyMinutes.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';');
            }
            // A different machine name or processor count yields a different hash for the same
            // totals, so a moved record logs a mismatch at start.
            sb.Append(MachineKey());
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
            }
        }

        private static string MachineKey()
        {
            return Environment.MachineName + "|" + "" + "|" + Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-df501c2";
        }
    }
}
