/*
 * Holds three status values for connection, safety text and force-feedback output percentage, and
 * raises a change event only when a stored value actually changes. Each event fires synchronously
 * from inside the setter, on the caller's thread, after the backing field has been updated.
 */
using System;

namespace PriveTro.Pro.Core.Services
{
    public class ConnectionStatusService
    {
        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    ConnectionStatusChanged?.Invoke(value);
                }
            }
        }

        public event Action<bool>? ConnectionStatusChanged;

        /// <summary>
        /// Ordinal comparison means a change in letter case alone still counts as a change and
        /// raises the event.
        /// </summary>
        private string _safetyStatus = "Safety off";
        public string SafetyStatus
        {
            get => _safetyStatus;
            set
            {
                if (!string.Equals(_safetyStatus, value, StringComparison.Ordinal))
                {
                    _safetyStatus = value;
                    SafetyStatusChanged?.Invoke(value);
                }
            }
        }

        public event Action<string>? SafetyStatusChanged;

        private double _ffbOutputPercent;
        public double FfbOutputPercent
        {
            get => _ffbOutputPercent;
            set
            {
                // Values are clamped before comparison, so 150 is stored and reported as 100, and
                // moves under 0.001, such as 50 to 50.0005, raise no event.
                var clamped = Math.Clamp(value, 0, 100);
                if (Math.Abs(_ffbOutputPercent - clamped) > 0.001)
                {
                    _ffbOutputPercent = clamped;
                    FfbOutputPercentChanged?.Invoke(clamped);
                }
            }
        }

        public event Action<double>? FfbOutputPercentChanged;
    }
}
