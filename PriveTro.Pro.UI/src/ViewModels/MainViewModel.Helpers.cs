/*
 * Main view model helpers for the periodic timer, culture changes, gear-shift forwarding and
 * tracking configured devices that are absent. Each timer tick resyncs the commercial license
 * state, drives usage reporting for Pro users, and disconnects once the configured idle minutes
 * pass while connected. While disconnected, each tick resets the idle clock, so a new connection
 * starts counting from zero.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveTro.Pro.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private void QueueCommercialLicenseRefresh()
        {
            // Queued on the UI dispatcher so the refresh runs on the UI thread; if there is no
            // current application or dispatcher, nothing is queued.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(RefreshCommercialLicenseState));
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            if (_commercialLicense.IsCommercialActive != IsCommercialActive)
                RefreshCommercialLicenseState();

            // Telemetria d'ús: report a la 2a mostra i després cada 360 ticks.
            _usageMonitor.Tick();
            _usageReportCounter++;
            // A report goes out when the counter is exactly 2 and at every multiple of 360 (360,
            // 720, …), but only while IsPro is true.
            if (IsPro && (_usageReportCounter == 2
                          || _usageReportCounter % 360 == 0))
                _usageMonitor.ReportAsync(_license.CurrentLicenseKey, _license.CurrentMachineId, 0, AppVersion);

            if (!IsConnected)
            {
                _lastInputActivityUtc = DateTime.UtcNow;
                return;
            }

            if (_config.AutoDisconnectIdleEnabled)
            {
                var idle = DateTime.UtcNow - _lastInputActivityUtc;
                if (idle.TotalMinutes >= _config.AutoDisconnectIdleMinutes)
                {
                    // Resetting the clock before toggling means the next idle span is measured
                    // from this disconnect.
                    _lastInputActivityUtc = DateTime.UtcNow;
                    ToggleConnection();
                }
            }
        }

        private bool IsConfiguredCulture(CultureInfo c)
        {
            return c.Name == _config.Language;
        }

        private void OnCultureChanged(CultureInfo culture)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                OnPropertyChanged("LocalizationService");
                WindowTitle = _localizationService["MainWindow_Title"] + "  v" + AppVersion;
            });
        }

        private void HandleShiftUp()
        {
            _physics.ShiftUp(IsConnected);
        }

        private void HandleShiftDown()
        {
            _physics.ShiftDown(IsConnected);
        }

        private void StartUiUpdateLoop()
        {
            UiUpdateLoop(_uiUpdateCts.Token);
        }

        private static void TrackMissingDevice(string role, AxisConfig axis, string deviceName,
            ICollection<string> availableGuids, List<(string Guid, string Name, List<string> Roles)> missing)
        {
            // Axes with no device GUID, or whose device is currently available, are skipped.
            if (string.IsNullOrEmpty(axis.DeviceGuid) || availableGuids.Contains(axis.DeviceGuid))
                return;

            var entry = missing.Find(m => m.Guid == axis.DeviceGuid);
            // If no entry matches, Find returns a default tuple whose Guid is null, which marks
            // the first sighting of this device.
            if (entry.Guid == null)
            {
                string name = !string.IsNullOrWhiteSpace(deviceName) ? deviceName : "a game controller";
                missing.Add((axis.DeviceGuid, name, new List<string> { role }));
                return;
            }
            // The tuple is a copy, but its Roles list is the same object, so a device used by two
            // axes appears once with both roles.
            entry.Roles.Add(role);
        }
    }
}
