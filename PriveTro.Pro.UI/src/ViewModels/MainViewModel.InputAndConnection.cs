/*
 * Handles the input side and the link of the main view model: axis calibration dialogs, the
 * overlay window, raw-to-normalized axis mapping, connecting and disconnecting `_elrs`, and
 * license activation. Both calibration commands take a snapshot of the expo and dead-zone values,
 * zero them for the dialog, and restore them in a finally block. Input values can arrive off the
 * UI thread, so OnInputsUpdated stores the latest sample and queues at most one dispatcher update
 * at a time. Connecting is gated, in order, by a per-version safety prompt,
 * BuildConnectDiagnostics and ElrsConnectGuide.PreConnect before `_sendToComEnabled` is set and
 * the loop starts. Disconnecting undoes those steps.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.Views;
using PriveTro.Pro.UI.ViewModels;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Net.Http;

namespace PriveTro.Pro.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        #region Commands
        /// <summary>
        /// Refuses to run while connected or before the input axes are calibrated. It then
        /// neutralizes the curves, pauses reading and steering force feedback, shows the dialog
        /// modally, and afterwards resumes reading and restores the curves.
        /// </summary>
        [RelayCommand]
        private void OpenBuggyCalibration()
        {
            if (IsConnected)
            {
                MessageBox.Show(_localizationService["BuggyCalibrationDisconnectRequiredMessage"], _localizationService["SafetyWarningTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!_config.CurrentInputProfile.IsInputCalibrated)
            {
                MessageBox.Show(_localizationService["BuggyCalibrationAxisRequiredMessage"], _localizationService["CalibrationRequiredTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The snapshot must be taken before ApplyNeutralInputCurves, otherwise
            // RestoreInputCurves would write the zeros back.
            var inputCurveSnapshot = CreateInputCurveSnapshot();
            ApplyNeutralInputCurves();

            // Pausujemy odczyt i wyłączamy siłę stałą FFB wałka na czas kalibracji — żeby
            // odczyty osi były czyste, a kierownica nie trzymała się skrętu (CenterFFB to naprawia).
            _inputReading.StopReading();
            _input.DisableSteeringForceFeedback(_config.CurrentInputProfile.SteeringAxis.DeviceGuid);
            try
            {
                // The using declaration disposes the calibration view model when the try block
                // exits, which is after ShowDialog has returned.
                using var vm = new BuggyCalibrationViewModel(_input, _config, _configService, _elrs, _localizationService);
                var win = new BuggyCalibrationView(vm);
                if (System.Windows.Application.Current?.MainWindow != null)
                    win.Owner = System.Windows.Application.Current.MainWindow;
                // Lets the view model close its own window, for example from a finish or cancel
                // button.
                vm.CloseAction = () => win.Close();
                win.ShowDialog();
            }
            finally
            {
                // Wznawiamy niezależnie od tego, czy okno zamknięto Usprawnij, czy X.
                _inputReading.StartReading();
                // Runs inside finally, so the user's expo and dead-zone values come back even if
                // the dialog throws.
                RestoreInputCurves(inputCurveSnapshot);
            }
            // Refresh the dashboard banner and trim strip after calibration.
            OnPropertyChanged(nameof(IsBuggyCalibrated));
            OnPropertyChanged(nameof(SetupConfigIncomplete));
            OnPropertyChanged(nameof(SteeringTrim));
            OnPropertyChanged(nameof(ThrottleTrim));

            // Kalibrację RC zapisaną w trakcie działającego połączenia od razu używa sender.
            // Rozłączamy się czysto, żeby użytkownik świadomie połączył od nowa i nowe wartości
            // min/max zostały użyte w sender/CH1.
            if (_elrs.IsConnected)
            {
                // Cleared before `_elrs.Disconnect`, in the same order as the disconnect branch of
                // ToggleConnection.
                _sendToComEnabled = false;
                _elrs.Disconnect();
                UpdateConnectionState(false, "DISCONNECTED");
                SetSafetyState(SafetyState.Disconnected, "DISCONNECTED");
                // Przywróć zapisany port.
                if (!string.IsNullOrEmpty(_config.ComPort))
                    SelectedComPort = _config.ComPort;
            }
        }

        /// <summary>
        /// Builds a new overlay window and view model only when none exists or the current one is
        /// not visible. A visible overlay is left untouched.
        /// </summary>
        private void EnsureBuggyOverlayVisible()
        {
            if (_buggyOverlayWindow == null || !_buggyOverlayWindow.IsVisible)
            {
                var vm = new BuggyOverlayViewModel(_inputReading, _config, _connectionStatusService, _physics, _localizationService);
                _buggyOverlayWindow = new BuggyOverlayWindow(vm);

                // Restore the last dragged position; fall back to the top-left
                // corner when there is none yet or it is off-screen (e.g. the
                // second monitor the window was dragged to was unplugged).
                if (_config.OverlayLeft is double savedLeft
                    && _config.OverlayTop is double savedTop
                    && IsOverlayPositionOnScreen(savedLeft, savedTop))
                {
                    // A saved position is used only when both coordinates exist and
                    // IsOverlayPositionOnScreen accepts them.
                    _buggyOverlayWindow.Left = savedLeft;
                    _buggyOverlayWindow.Top = savedTop;
                }
                else
                {
                    _buggyOverlayWindow.Left = 0;
                    _buggyOverlayWindow.Top = 0;
                }

                // Remember the position whenever the user drags the window.
                _buggyOverlayWindow.LocationChanged += (s, e) =>
                {
                    // Every LocationChanged event saves the configuration, so one drag can write
                    // the config file many times.
                    _config.OverlayLeft = _buggyOverlayWindow.Left;
                    _config.OverlayTop = _buggyOverlayWindow.Top;
                    _configService.Save();
                };

                // Clearing the field on close makes the next EnsureBuggyOverlayVisible build a
                // fresh window. The view model is disposed together with its window.
                _buggyOverlayWindow.Closed += (s, e) => { _buggyOverlayWindow = null; vm.Dispose(); };
                _buggyOverlayWindow.Show();
            }
        }

        /// <summary>
        /// Public entry point that shows the overlay without bringing an existing one to the front.
        /// </summary>
        public void AutoShowBuggyOverlay()
        {
            EnsureBuggyOverlayVisible();
        }

        [RelayCommand]
        private void OpenBuggyOverlay()
        {
            // A missing or hidden overlay is built and shown. A visible one is only activated, so
            // two overlays never appear from this command.
            if (_buggyOverlayWindow == null || !_buggyOverlayWindow.IsVisible)
            {
                EnsureBuggyOverlayVisible();
            }
            else
            {
                // Brings the already visible overlay to the foreground instead of creating a
                // second window.
                _buggyOverlayWindow.Activate();
            }
        }

        /// <summary>
        /// Checks only the window's top-left corner against the virtual screen that spans all
        /// monitors. The corner may sit up to 8 DIPs past the left or top edge, and must stay at
        /// least 40 DIPs inside the right edge and 24 DIPs inside the bottom edge. Example for a
        /// single 1920x1080 screen: left 1900 fails because the limit is 1880, and top -5 passes.
        /// </summary>
        private static bool IsOverlayPositionOnScreen(double left, double top)
        {
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
            var screenBottom = screenTop + SystemParameters.VirtualScreenHeight;
            return left >= screenLeft - 8
                && left <= screenRight - 40
                && top >= screenTop - 8
                && top <= screenBottom - 24;
        }

        [RelayCommand]
        private void OpenHelp()
        {
            // Modal help window. It is owned by the main window when one exists, so it stays on
            // top of it.
            var win = new HelpWindow(_localizationService);
            if (System.Windows.Application.Current?.MainWindow != null)
                win.Owner = System.Windows.Application.Current.MainWindow;
            win.ShowDialog();
        }

        [RelayCommand]
        private void OpenLegalNotice()
        {
            // Opens the notice file next to the executable with the shell's default handler. If
            // the file is missing, it opens the web page and tells the user. Any exception from
            // Process.Start is shown with its message.
            try
            {
                var noticePath = System.IO.Path.Combine(AppContext.BaseDirectory, "LEGAL_NOTICE_MINIMUM.txt");
                if (File.Exists(noticePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = noticePath,
                        UseShellExecute = true,
                    });
                }
                else
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://www.vendor.example",
                        UseShellExecute = true,
                    });
                    MessageBox.Show(
                        _localizationService["LegalNoticeFileMissingMessage"],
                        _localizationService["LegalNoticeTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    _localizationService["LegalNoticeOpenFailedMessage", ex.Message],
                    _localizationService["LegalNoticeTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True when the notice was never accepted, or was accepted for a different version string.
        /// The comparison is ordinal and case-sensitive, so "1.0" and "1.0.0" count as different
        /// versions.
        /// </summary>
        public bool RequiresLegalAcceptance(string noticeVersion)
        {
            return !_config.LegalNoticeAccepted
                || !string.Equals(_config.LegalNoticeAcceptedVersion, noticeVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records acceptance for this exact version string and saves immediately, so
        /// RequiresLegalAcceptance returns false for it on the next start.
        /// </summary>
        public void AcceptLegalNotice(string noticeVersion)
        {
            _config.LegalNoticeAccepted = true;
            _config.LegalNoticeAcceptedVersion = noticeVersion;
            _configService.Save();
        }

        /// <summary>
        /// A null target falls back to a fresh AxisConfig. Unlike buggy calibration, input reading
        /// is not paused here; only the curves are neutralized and then restored in finally.
        /// </summary>
        [RelayCommand]

        private void OpenCalibration(AxisConfig targetAxisConfig)
        {
            var axisConfig = targetAxisConfig ?? new AxisConfig();
            var inputCurveSnapshot = CreateInputCurveSnapshot();
            ApplyNeutralInputCurves();

            try
            {
                var vm = new CalibrationViewModel(_input, _config, _configService, axisConfig, _localizationService);
                var win = new CalibrationWindow { DataContext = vm };
                if (System.Windows.Application.Current?.MainWindow != null)
                {
                    win.Owner = System.Windows.Application.Current.MainWindow;
                }

                win.ShowDialog();
            }
            finally
            {
                RestoreInputCurves(inputCurveSnapshot);
            }
        }

        /// <summary>
        /// Captures exactly the five values that ApplyNeutralInputCurves overwrites. The steering
        /// dead zone is not included because it is never changed.
        /// </summary>
        private InputCurveSnapshot CreateInputCurveSnapshot()
        {
            return new InputCurveSnapshot(
                _config.CurrentInputProfile.SteeringAxis.Expo,
                _config.CurrentInputProfile.ThrottleAxis.Expo,
                _config.CurrentInputProfile.BrakeAxis.Expo,
                _config.CurrentInputProfile.ThrottleAxis.DeadZone,
                _config.CurrentInputProfile.BrakeAxis.DeadZone);
        }

        /// <summary>
        /// With expo and dead zones at 0, the dead-zone and expo branches of ReadNormalizedInput
        /// are skipped (both need more than 0.01). Readings are then a plain linear mapping of
        /// Min..Max.
        /// </summary>
        private void ApplyNeutralInputCurves()
        {
            _config.CurrentInputProfile.SteeringAxis.Expo = 0;
            _config.CurrentInputProfile.ThrottleAxis.Expo = 0;
            _config.CurrentInputProfile.BrakeAxis.Expo = 0;
            _config.CurrentInputProfile.ThrottleAxis.DeadZone = 0;
            _config.CurrentInputProfile.BrakeAxis.DeadZone = 0;
        }

        /// <summary>
        /// Writes the saved values back into the profile, then raises PropertyChanged for the
        /// view-model properties of the same names so bindings re-read them.
        /// </summary>
        private void RestoreInputCurves(InputCurveSnapshot snapshot)
        {
            _config.CurrentInputProfile.SteeringAxis.Expo = snapshot.SteeringExpo;
            _config.CurrentInputProfile.ThrottleAxis.Expo = snapshot.ThrottleExpo;
            _config.CurrentInputProfile.BrakeAxis.Expo = snapshot.BrakeExpo;
            _config.CurrentInputProfile.ThrottleAxis.DeadZone = snapshot.ThrottleDeadZone;
            _config.CurrentInputProfile.BrakeAxis.DeadZone = snapshot.BrakeDeadZone;

            OnPropertyChanged(nameof(SteeringExpo));
            OnPropertyChanged(nameof(ThrottleExpo));
            OnPropertyChanged(nameof(BrakeExpo));
            OnPropertyChanged(nameof(ThrottleDeadZone));
            OnPropertyChanged(nameof(BrakeDeadZone));
        }

        /// <summary>
        /// With no devices present it returns before binding anything and also skips every
        /// InitializeDevice call. Otherwise it fills only axes with no device yet, picking the
        /// first device whose name contains one of the listed substrings (case-sensitive).
        /// </summary>
        private void InitializeDevices()
        {
            var devices = _input.GetAvailableDevices();
            if (devices.Count == 0) return;

            // Auto-bind reasonable defaults if not set
            // This is a heuristic approach

            // Steering: Prefer "Wheel", then "Fanatec", then "Thrustmaster"
            if (string.IsNullOrEmpty(_config.CurrentInputProfile.SteeringAxis.DeviceGuid))
            {
                // FirstOrDefault follows the order returned by GetAvailableDevices, so when two
                // devices match, the earlier one wins.
                var steering = devices.FirstOrDefault(d => d.Name.Contains("Wheel") || d.Name.Contains("Fanatec") || d.Name.Contains("Thrustmaster"));
                if (steering != null)
                {
                    _config.CurrentInputProfile.SteeringDevice = steering.Name;
                    _config.CurrentInputProfile.SteeringAxis.DeviceGuid = steering.Guid;
                    _config.CurrentInputProfile.SteeringAxis.AxisName = "X";
                }
            }

            // Throttle: Prefer "Pedal", "HSR"
            if (string.IsNullOrEmpty(_config.CurrentInputProfile.ThrottleAxis.DeviceGuid))
            {
                // Throttle and brake both match "Pedal", so a single pedal device can be bound to
                // both, on axes Y and Z.
                var throttle = devices.FirstOrDefault(d => d.Name.Contains("Pedal") || d.Name.Contains("HSR"));
                if (throttle != null)
                {
                    _config.CurrentInputProfile.ThrottleDevice = throttle.Name;
                    _config.CurrentInputProfile.ThrottleAxis.DeviceGuid = throttle.Guid;
                    _config.CurrentInputProfile.ThrottleAxis.AxisName = "Y";
                    _config.CurrentInputProfile.ThrottleAxis.Invert = true; // Pedals are often inverted
                }
            }

            // Brake: Prefer "Pedal", "HE Sim"
            if (string.IsNullOrEmpty(_config.CurrentInputProfile.BrakeAxis.DeviceGuid))
            {
                var brake = devices.FirstOrDefault(d => d.Name.Contains("Pedal") || d.Name.Contains("HE Sim"));
                if (brake != null)
                {
                    _config.CurrentInputProfile.BrakeDevice = brake.Name;
                    _config.CurrentInputProfile.BrakeAxis.DeviceGuid = brake.Guid;
                    _config.CurrentInputProfile.BrakeAxis.AxisName = "Z";
                    _config.CurrentInputProfile.BrakeAxis.Invert = true;
                }
            }

            // Initialize devices for polling
            _input.InitializeDevice(_config.SteeringAxis.DeviceGuid);
            // Main axes are passed to InitializeDevice even when their GUID is empty; auxiliary
            // axes and shift buttons are checked first.
            _input.InitializeDevice(_config.ThrottleAxis.DeviceGuid);
            _input.InitializeDevice(_config.BrakeAxis.DeviceGuid);
            // Each auxiliary axis with a device GUID is initialized so it can be polled along with
            // the main axes.
            foreach (var aux in _config.AuxiliaryAxes)
            {
                if (!string.IsNullOrEmpty(aux.DeviceGuid)) _input.InitializeDevice(aux.DeviceGuid);
            }

            // Initialize Shift Buttons
            if (!string.IsNullOrEmpty(_config.ShiftUpButton.DeviceGuid))
                _input.InitializeDevice(_config.ShiftUpButton.DeviceGuid);
            if (!string.IsNullOrEmpty(_config.ShiftDownButton.DeviceGuid))
                _input.InitializeDevice(_config.ShiftDownButton.DeviceGuid);
        }

        /// <summary>
        /// Receives each input sample, possibly off the UI thread. Activity time is updated only
        /// when some axis moved more than 0.02 since the previous call. Example: throttle 0.50 to
        /// 0.515 does not count, 0.50 to 0.53 does. Because the last values are replaced on every
        /// call, a slow drift of under 0.02 per sample never counts as activity.
        /// </summary>
        private void OnInputsUpdated(double steering, double throttle, double brake)
        {
            // Wyłącznie diagnostyka: zachowanie ruchu pedałów.
            // Brak tego sygnału == odcięty USB (wałek/pedały) ALBO kolejka UI zapchana.
            if (Math.Abs(steering - _lastActSteer) > 0.02 ||
                Math.Abs(throttle - _lastActThr) > 0.02 ||
                Math.Abs(brake - _lastActBrake) > 0.02)
            {
                _lastInputActivityUtc = DateTime.UtcNow;
            }
            _lastActSteer = steering;
            _lastActThr = throttle;
            _lastActBrake = brake;

            // Reads the `_latest` fields when it runs, not when it is queued, so the newest stored
            // sample is applied. It then clears the pending flag so the next sample can queue
            // again.
            void ApplyInputsCoalesced()
            {
                SteeringInput = _latestSteeringInput;
                ThrottleInput = _latestThrottleInput;
                BrakeInput = _latestBrakeInput;
                Interlocked.Exchange(ref _inputUiUpdatePending, 0);
            }

            // Stored before any dispatch, so an update that is already queued picks up these
            // values.
            _latestSteeringInput = steering;
            _latestThrottleInput = throttle;
            _latestBrakeInput = brake;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on the UI thread, the values are
            // applied synchronously.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ApplyInputsCoalesced();
                return;
            }

            // Exchange returns the previous flag. A result of 1 means an update is already queued,
            // so this sample is left for that update and no second BeginInvoke is posted.
            if (Interlocked.Exchange(ref _inputUiUpdatePending, 1) == 1)
            {
                return;
            }

            // Background priority runs below input and rendering work, so fast samples do not
            // starve the UI.
            dispatcher.BeginInvoke(new Action(ApplyInputsCoalesced), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Copies speed and gear from `_physics` on each tick and refreshes the source and
        /// video-receiver status texts. IsVideoRunning is called on every tick.
        /// </summary>
        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            VirtualSpeed = _physics.VirtualSpeed;
            CurrentGear = _physics.CurrentGear;
            OnPropertyChanged(nameof(SpeedDisplayText)); // High frequency update to avoid rollbacks
            SimHubSourceText = _physics.IsExternalTelemetryActive
                ? "Source: TrueFeel (real buggy G-forces)"
                : "Source: SIMULATED (derived from your inputs)";
            // The video receiver is a separate app — show whether it is up.
            VideoStatusText = IsVideoRunning()
                ? "Video receiver: RUNNING"
                : "Video receiver: not running";
        }

        /// <summary>
        /// Blocks its thread until the token is cancelled, posting one UI update about every 33 ms.
        /// Posts are not throttled against updates that have not yet run.
        /// </summary>
        private void UiUpdateLoop(System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // When Application.Current is null nothing is posted, but the loop keeps
                    // sleeping and checking the token.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        VirtualSpeed = _physics.VirtualSpeed;
                        CurrentGear = _physics.CurrentGear;
                        OnPropertyChanged(nameof(SpeedDisplayText)); // Key fix for rollback
                    }), System.Windows.Threading.DispatcherPriority.Background);

                    // ~30 Hz refresh of the UI speedometer.
                    System.Threading.Thread.Sleep(33);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and the loop continues with the next
                    // iteration.
                    LogService.LogError("Error in UI update loop", ex);
                }
            }
        }

        /// <summary>
        /// Maps a raw axis reading to 0..1, then applies the dead zone and expo. An unbound axis
        /// (empty DeviceGuid) returns 0 without reading the device.
        /// </summary>
        private double ReadNormalizedInput(AxisConfig cfg)
        {
            if (string.IsNullOrEmpty(cfg.DeviceGuid)) return 0;

            int raw = _input.ReadAxis(cfg.DeviceGuid, cfg.AxisName);
            double normalized;

            // For this axis type, raw Min..Max first maps to 0..1 and 0.5 is treated as rest. The
            // upper half maps 0.5..1 to 0..1, and the lower half maps 0.5..0 to 0..1. Example: pos
            // 0.75 with IsUpper gives (0.75-0.5)/0.5 = 0.5, and pos 0.25 without it gives
            // (0.5-0.25)/0.5 = 0.5. Invert is not applied in this branch.
            if (cfg.AxisType == AxisType.XboxTrigger)
            {
                // Buggy (analog Tri-state) normalization: Center (0.5) -> 0.0, end of the selected half (upper or lower) -> 1.0
                double pos = (double)(raw - cfg.Min) / (cfg.Max - cfg.Min);
                double center = 0.5;

                if (cfg.IsUpper)
                {
                    double res = (pos - center) / (1.0 - center);
                    normalized = Math.Clamp(res, 0.0, 1.0);
                }
                else
                {
                    double res = (center - pos) / center;
                    normalized = Math.Clamp(res, 0.0, 1.0);
                }
            }
            else
            {
                // Normal normalization
                // Map Min..Max to 0..1 to handle alignment (e.g. Pull-to-Stop where Max < Center)
                normalized = (double)(raw - cfg.Min) / (cfg.Max - cfg.Min);
                // Inversion is applied after the range mapping. Example: Min 0, Max 1000, raw 250
                // gives 0.25, or 0.75 when inverted. A Max below Min also reverses direction
                // without Invert.
                if (cfg.Invert) normalized = 1.0 - normalized;
                normalized = Math.Clamp(normalized, 0, 1);
            }

            // 2. DeadZone (Focus on 0.0 start - Pedals only)
            if (cfg.Name != "Steering" && cfg.DeadZone > 0.01)
            {
                // Skipped for the axis whose Name is exactly "Steering". Values below the dead
                // zone become 0, and the rest is rescaled so 1 stays 1. Example with DeadZone 0.1:
                // 0.08 becomes 0, and 0.55 becomes (0.55-0.1)/0.9 = 0.5.
                if (normalized < cfg.DeadZone)
                    normalized = 0;
                else
                    normalized = (normalized - cfg.DeadZone) / (1.0 - cfg.DeadZone);
            }

            // 2.5 Expo (Curve strength)
            if (Math.Abs(cfg.Expo) > 0.01)
            {
                // Steering is bent around its 0.5 centre. Example with Expo 0.5 and input 0.75:
                // the offset is 0.25, doubled to 0.5, raised to 1.5 gives 0.354, halved to 0.177,
                // plus 0.5 gives 0.677. Pedals use pow directly, so 0.5 becomes 0.354. A negative
                // expo such as -0.5 gives 0.707 instead.
                if (cfg.Name == "Steering")
                {
                    // Center-symmetrical Expo for steering (negative expo flattens center)
                    normalized = Math.Sign(normalized - 0.5) * Math.Pow(Math.Abs(normalized - 0.5) * 2.0, 1.0 + cfg.Expo) / 2.0 + 0.5;
                }
                else
                {
                    // Standard Expo for pedals
                    normalized = Math.Pow(normalized, 1.0 + cfg.Expo);
                }
                // Clamps again because a negative expo or dead-zone rescaling can push values
                // outside 0..1.
                normalized = Math.Clamp(normalized, 0, 1);
            }

            return normalized;
        }

        /// <summary>
        /// Rebuilds the port list from the system. It prefers the saved port if it is still
        /// present, otherwise the first port. With no ports it leaves SelectedComPort unchanged.
        /// </summary>
        [RelayCommand]
        private void RefreshPorts()
        {
            ComPorts.Clear();
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            foreach (var p in ports) ComPorts.Add(p);
            
            if (!string.IsNullOrEmpty(_config.ComPort) && ComPorts.Contains(_config.ComPort))
            {
                SelectedComPort = _config.ComPort;
            }
            else if (ComPorts.Count > 0)
            {
                SelectedComPort = ComPorts[0];
            }
        }

        [RelayCommand]
        private void ToggleConnection()
        {
            if (IsConnected)
            {
                // Disconnect
                _sendToComEnabled = false;
                // Sending is disabled and the loop stopped before force feedback is released and
                // `_elrs` is disconnected.
                StopLoop();
                _input.DisableSteeringForceFeedback(_config.CurrentInputProfile.SteeringAxis.DeviceGuid);
                FfbOutputPercent = 0;
                _elrs.Disconnect();
                UpdateConnectionState(false, "DISCONNECTED");
                SetSafetyState(SafetyState.Disconnected, "DISCONNECTED");

                // Check for updates on disconnect.
                _ = System.Threading.Tasks.Task.Run(() =>
                    new UpdateService(_config.UpdateChannel)
                        .CheckAndDownloadAsync(() => _elrs.IsConnected));
            }
            else
            {
                // One-time safety step on the first connect after each update.
                if (!ConfirmUpdateSafetyDisclaimer())
                {
                    // Cancelling the safety prompt aborts the connect with nothing changed.
                    return;
                }

                // Connect - run health checks first and bail out with a clear
                // explanation if something obviously blocks a successful link
                // (device missing in Windows, buggy not calibrated, no COM
                // selected). Each of those would otherwise just show a generic
                // "ERROR: ..." text in the bottom-left status, leaving the
                // centered SAFETY banner stuck on NEUTRAL with no indication
                // that something else was the problem.
                var issues = BuildConnectDiagnostics();
                // Any problem blocks the connect and lists every issue in one dialog, one per
                // line.
                if (issues.Count > 0)
                {
                    MessageBox.Show(
                        "Cannot connect. Please resolve the following:\n\n" +
                        string.Join("\n", issues.ConvertAll(i => "  - " + i)) +
                        "\n\nFix each item above and click Connect again.",
                        "Connection blocked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                // A false result from the connect guide aborts the connect without saving the
                // port.
                if (!ElrsConnectGuide.PreConnect(_config))
                {
                    return;
                }

                try
                {
                    // The port is saved before Connect, so a port chosen for a connect that then
                    // fails is still remembered.
                    _config.ComPort = SelectedComPort;
                    _configService.Save();
                    _elrs.Connect(SelectedComPort); // Starts ELRS thread/timer independently

                    UpdateConnectionState(true, "CONNECTED - LIVE"); // Drives the big SAFETY banner
                    SetSafetyState(SafetyState.Live, "LIVE");

                    // Now we start the input->ELRS sending logic
                    _sendToComEnabled = true;
                    // Starts only after the connection state is LIVE and `_sendToComEnabled` is
                    // set.
                    StartLoop();

                    // A true result from the reminder marks the guide as skipped, saves it, and
                    // refreshes the bound SkipElrsConnectGuide property.
                    if (ElrsConnectGuide.RxReminder(_config))
                    {
                        _config.SkipElrsConnectGuide = true;
                        _configService.Save();
                        OnPropertyChanged(nameof(SkipElrsConnectGuide));
                    }

                    // Video receiver auto-start once the link is up.
                    if (_config.VideoLaunchOnConnect && _elrs.IsConnected)
                    {
                        // Launched only if `_elrs` still reports a connection after the earlier
                        // steps.
                        LaunchVideoReceiver(true, false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from saving, connecting or any later step in the try block
                    // lands here. The status shows the message and the safety state switches to
                    // LinkRecovering.
                    ConnectionStatus = "ERROR: " + ex.Message;
                    SetSafetyState(SafetyState.LinkRecovering, "RECOVERING LINK");
                }
            }
        }

        /// <summary>
        /// Skips the prompt when the acknowledged version equals a non-empty AppVersion. An empty
        /// AppVersion therefore prompts on every connect.
        /// </summary>
        private bool ConfirmUpdateSafetyDisclaimer()
        {
            // Only on the very first connection after each update (per app version).
            if (!string.IsNullOrEmpty(AppVersion) &&
                string.Equals(_config.SafetyDisclaimerAckedVersion, AppVersion, StringComparison.Ordinal))
            {
                return true;
            }

            var result = MessageBox.Show(
                "SAFETY - FIRST CONNECT ON THIS VERSION (v" + AppVersion + ")\n\n" +
                "You are connecting for the first time since PriveTro-PRO was updated.\n\n" +
                "As a precaution, for THIS first connection:\n" +
                "  - Lift the buggy so its wheels are OFF THE GROUND (or leave the motor/ESC unpowered).\n" +
                "  - Then check the throttle stays at NEUTRAL with the pedals at rest, BEFORE the car ever touches the ground.\n\n" +
                "A software update can change behaviour, so verify the car reacts correctly with the wheels up first. You never know.\n\n" +
                "Click OK once the buggy is safely lifted, or Cancel to abort.",
                "SAFETY - lift the wheels for the first connect",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            // Cancel or closing the dialog returns false without saving, so the prompt appears
            // again on the next connect.
            if (result != MessageBoxResult.OK)
            {
                return false; // abort the connect
            }

            // Storing the current version silences the prompt until AppVersion changes.
            _config.SafetyDisclaimerAckedVersion = AppVersion;
            _configService.Save();
            return true;
        }

        /// <summary>
        /// Returns a list of human-readable problems that would prevent the
        /// ELRS link from going live.
        ///
        /// Detects: missing input axis bindings, no buggy calibration, no selected COM port
        /// and bound devices that Windows does not detect.
        /// </summary>
        private List<string> BuildConnectDiagnostics()
        {
            // Issues are collected in a fixed order: axis bindings, buggy calibration, COM port,
            // then devices Windows does not list. Order matters because ToggleConnection shows
            // them as given.
            var issues = new List<string>();
            var profile = _config.CurrentInputProfile;

            // 1. Bindings: every main axis needs a bound device.
            if (string.IsNullOrEmpty(profile.SteeringAxis.DeviceGuid))
                issues.Add("Steering axis not bound. Run the input calibration wizard.");
            if (string.IsNullOrEmpty(profile.ThrottleAxis.DeviceGuid))
                issues.Add("Throttle axis not bound. Run the input calibration wizard.");
            if (string.IsNullOrEmpty(profile.BrakeAxis.DeviceGuid))
                issues.Add("Brake axis not bound. Run the input calibration wizard.");

            // 2. Buggy calibration - flat bool flag.
            if (!_config.BuggyCalibration.IsCalibrated)
                issues.Add("Buggy not calibrated. Run the buggy calibration to set servo and ESC limits.");

            // 3. COM port selection.
            //    We check the value, but not whether a cable is currently "physically" connected,
            //    as detecting that from the VM alone is unreliable. The ELRS software will detect an unplugged cable when it tries to connect.
            if (string.IsNullOrEmpty(SelectedComPort))
                issues.Add("No COM port selected. Plug your ELRS adapter (Pico Zero or direct USB TX module) and pick its port in the dropdown.");

            // 4. Device presence in Windows for each bound axis.
            HashSet<string> availableGuids;
            // If enumeration throws, the set is empty, so every bound axis goes to the delayed
            // recheck in AddIfMissing.
            try
            {
                availableGuids = new HashSet<string>();
                foreach (var d in _input.GetAvailableDevices())
                    availableGuids.Add(d.Guid);
            }
            catch
            {
                availableGuids = new HashSet<string>();
            }

            // Each entry holds the axis kind, the stored device name used as its label, and its
            // GUIDs joined for the message.
            var missings = new List<(string kind, string name, List<string> guids)>();

            // Unbound axes are skipped because they are already reported above. A bound GUID not
            // in the set triggers a 200 ms sleep on the calling thread and a fresh enumeration.
            // That refreshed set replaces the outer one, so later axes are checked against it. If
            // the re-enumeration throws, this axis is not reported.
            void AddIfMissing(string kind, AxisConfig axis, string deviceName)
            {
                if (string.IsNullOrEmpty(axis.DeviceGuid) || availableGuids.Contains(axis.DeviceGuid))
                    return;
                // DirectInput may need a moment on a cold backend call; settle, then one
                // more fresh snapshot before blocking the Connect click.
                System.Threading.Thread.Sleep(200);
                try
                {
                    availableGuids = new HashSet<string>();
                    foreach (var d in _input.GetAvailableDevices())
                        availableGuids.Add(d.Guid);
                }
                catch
                {
                    return;
                }
                if (availableGuids.Contains(axis.DeviceGuid))
                    return;
                missings.Add((kind, deviceName, new List<string> { axis.DeviceGuid }));
            }

            // Runs in steering, throttle, brake order, so the 200 ms wait can happen up to three
            // times in one click.
            AddIfMissing("steering", profile.SteeringAxis, profile.SteeringDevice);
            AddIfMissing("throttle", profile.ThrottleAxis, profile.ThrottleDevice);
            AddIfMissing("brake", profile.BrakeAxis, profile.BrakeDevice);

            foreach (var m in missings)
            {
                var guidList = string.Join(", ", m.guids);
                issues.Add(m.name + " (" + guidList + ") is not detected by Windows. " +
                           "Check that it is plugged in and powered on (wheel bases need their power supply), then click Connect again. " +
                           "If you changed hardware, run the input calibration again.");
            }

            // Added only when other issues already exist, so it never blocks a connect by itself.
            // It tells the user the selected port has not been tested yet.
            if (issues.Count > 0 && !string.IsNullOrEmpty(SelectedComPort))
            {
                issues.Add(
                    "COM port " + SelectedComPort + ": selected, it will be tested as soon as the items above are fixed " +
                    "(nothing wrong found with it so far).");
            }

            return issues;
        }

        /// <summary>
        /// A blank key shows a warning. Otherwise the user must confirm the usage notice before
        /// ActivateAsync is called.
        /// </summary>
        [RelayCommand]
        private async Task ActivateLicense(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show(
                    _localizationService["LicenseEnterKeyMessage"],
                    _localizationService["LicenseErrorTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var activationConfirm = MessageBox.Show(
                _localizationService["LicenseActivationUsageNoticeMessage"],
                _localizationService["LicenseActivationUsageNoticeTitle"],
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            if (activationConfirm != MessageBoxResult.OK)
                return;

            if (await _license.ActivateAsync(key))
            {
                // On success, a power cap of 20% or lower is raised to 100% and saved. Example: 15
                // becomes 100, and 50 stays at 50.
                IsPro = true;
                // Auto-upgrade to 100% power on fresh Pro activation
                if (_config.CurrentInputProfile.MaxPowerPercentage <= 20)
                {
                    _config.CurrentInputProfile.MaxPowerPercentage = 100;
                    CurrentPowerMode = "100%";
                    _configService.Save();
                    OnPropertyChanged(nameof(MaxPowerValue));
                }
                OnPropertyChanged(nameof(IsPro));
                MessageBox.Show(
                    _localizationService["LicenseActivatedMessage"],
                    _localizationService["LicenseActivatedTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // An activation-limit failure reported by the service gets its own informational
                // message and skips the log-based text.
                if (_license.LastActivationFailureWasMaxActivations)
                {
                    MessageBox.Show(
                        _localizationService["LicenseMaxActivationsMessage"],
                        _localizationService["LicenseActivationFailedTitle"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The session log is read to tell a key or limit conflict from other failures.
                // Read errors are ignored and leave the content empty, which selects the generic
                // message.
                var logFile = LogService.SessionLogFilePath;
                var logContent = "";
                if (File.Exists(logFile))
                {
                    try { logContent = File.ReadAllText(logFile); } catch { }
                }

                var failureMessage = _localizationService["LicenseActivationFailedMessage"];
                if (logContent.Contains("Different license key already activated") || logContent.Contains("activation limit reached"))
                {
                    failureMessage = _localizationService["LicenseActivationLimitExceededMessage"];
                }

                failureMessage = failureMessage
                    + Environment.NewLine
                    + Environment.NewLine
                    + _localizationService["LicenseFirewallHintMessage"];

                // Choosing OK opens the log file so the user can inspect the failure.
                if (MessageBox.Show(
                        failureMessage,
                        _localizationService["LicenseActivationFailedTitle"],
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    OpenLogFile();
                }
            }
        }

        [RelayCommand]
        private async Task DeactivateLicense()
        {
            // Only an explicit Yes continues; No or closing the dialog leaves the license
            // untouched.
            if (MessageBox.Show(
                _localizationService["LicenseDeactivateConfirmMessage"],
                _localizationService["LicenseDeactivateConfirmTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            if (await _license.DeactivateAsync())
            {
                IsPro = false;
                // Revoke Pro -> force the 20% cap and, crucially, persist it.
                // Setting only the two flags left the stored value at 100%, so
                // after a restart the user looked licensed while still driving
                // at full power for free.
                if (_config.CurrentInputProfile.MaxPowerPercentage > 20)
                {
                    // The 20% cap is written to the profile and saved, so it still applies after a
                    // restart.
                    _config.CurrentInputProfile.MaxPowerPercentage = 20;
                    CurrentPowerMode = "20%";
                    _configService.Save();
                    OnPropertyChanged(nameof(MaxPowerValue));
                }
                OnPropertyChanged(nameof(IsPro));
                MessageBox.Show(
                    _localizationService["LicenseDeactivatedMessage"],
                    _localizationService["LicenseDeactivatedTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    _localizationService["LicenseDeactivateFailedMessage"]
                    + Environment.NewLine
                    + Environment.NewLine
                    + _localizationService["LicenseFirewallHintMessage"],
                    _localizationService["LicenseErrorTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same key check and confirmation as ActivateLicense, but against `_trueFeelLicense`.
        /// Success unlocks the feature and calls EnsureTrueFeelBridgeStarted without changing the
        /// power cap. A product mismatch is checked before the activation limit.
        /// </summary>
        [RelayCommand]
        private async Task ActivateTrueFeelLicense(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show(
                    _localizationService["LicenseEnterKeyMessage"],
                    _localizationService["LicenseErrorTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var activationConfirm = MessageBox.Show(
                _localizationService["LicenseActivationUsageNoticeMessage"],
                _localizationService["LicenseActivationUsageNoticeTitle"],
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            if (activationConfirm != MessageBoxResult.OK)
                return;

            if (await _trueFeelLicense.ActivateAsync(key))
            {
                IsTrueFeelUnlocked = true;
                OnPropertyChanged(nameof(IsTrueFeelUnlocked));
                EnsureTrueFeelBridgeStarted();
                MessageBox.Show(
                    _localizationService["TrueFeelLicenseActivatedMessage"],
                    _localizationService["TrueFeelLicenseActivatedTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (_trueFeelLicense.LastActivationFailureWasProductMismatch)
            {
                MessageBox.Show(
                    _localizationService["TrueFeelLicenseWrongProductMessage"],
                    _localizationService["LicenseActivationFailedTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else if (_trueFeelLicense.LastActivationFailureWasMaxActivations)
            {
                MessageBox.Show(
                    _localizationService["LicenseMaxActivationsMessage"],
                    _localizationService["LicenseActivationFailedTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                // Unlike ActivateLicense, the log is not scanned here; every other failure gets
                // the generic message plus the firewall hint.
                var failureMessage = _localizationService["LicenseActivationFailedMessage"]
                    + Environment.NewLine
                    + Environment.NewLine
                    + _localizationService["LicenseFirewallHintMessage"];

                if (MessageBox.Show(
                        failureMessage,
                        _localizationService["LicenseActivationFailedTitle"],
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    OpenLogFile();
                }
            }
        }
        #endregion
    }
}
