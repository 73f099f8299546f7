/*
 * Runs the background control loop that turns wheel and pedal readings into steering, throttle and
 * auxiliary channel values and sends them through _elrs about every 10 ms. It also holds the UI
 * commands for licence deactivation, log and report viewing, VTX setup and pairing phrases.
 * StartLoop resets arming and safety state, then starts ElrsLoop on a pool thread with a new
 * cancellation token. StopLoop cancels that token and pumps the dispatcher until the task ends,
 * and Shutdown calls StopLoop during its ordered teardown. Each tick reads input health from
 * _inputReading, applies arming, the throttle safety hold and demo limiting, drives wheel force
 * feedback, maps the inputs to calibrated PWM and reports status through SetSafetyState and
 * UpdateConnectionState.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Extensions.Hosting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Linq;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Views;
using PriveTro.Pro.UI.Services;
using System.Diagnostics;
using Newtonsoft.Json;


namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task DeactivateTrueFeelLicense()
    {
        // The confirmation dialog is modal, so nothing is sent to the licence service until the
        // user answers. Any answer other than Yes, including closing the dialog, leaves the
        // licence untouched.
        var result = MessageBox.Show(
            _localizationService["LicenseDeactivateConfirmMessage"],
            _localizationService["LicenseDeactivateConfirmTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // The licence state changes locally only after DeactivateAsync reports success. If the
        // call returns false, IsTrueFeelUnlocked keeps its current value.
        var deactivateSuccess = await _trueFeelLicense.DeactivateAsync();
        if (deactivateSuccess)
        {
            IsTrueFeelUnlocked = false;
            // The change is raised explicitly so bindings and checks that depend on
            // IsTrueFeelUnlocked see the locked state at once. This includes the FFB mode and the
            // VTX power slot in ElrsLoop.
            OnPropertyChanged(nameof(IsTrueFeelUnlocked));
            MessageBox.Show(
                _localizationService["LicenseDeactivatedMessage"],
                _localizationService["LicenseDeactivatedTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            // The failure text and the firewall hint are joined with two line breaks, which leaves
            // one blank line between them in the dialog.
            MessageBox.Show(
                _localizationService["LicenseDeactivateFailedMessage"] + Environment.NewLine + Environment.NewLine +
                _localizationService["LicenseFirewallHintMessage"],
                _localizationService["LicenseErrorTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenLogFile()
    {
        try
        {
            // The log path comes from LogService for the current session. Only that session's file
            // is opened, not older logs.
            var logFile = LogService.SessionLogFilePath;
            if (File.Exists(logFile))
            {
                // UseShellExecute makes the shell open the file with whatever program is
                // associated with its extension, instead of treating the log as an executable.
                Process.Start(new ProcessStartInfo { FileName = logFile, UseShellExecute = true });
            }
            else
            {
                MessageBox.Show(
                    _localizationService["LogFileNotFoundMessage"],
                    _localizationService["LicenseErrorTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // The exception message is passed as an argument to the localized text, so the dialog
            // shows why opening failed, for example when no program is associated with the file
            // type.
            MessageBox.Show(
                _localizationService["LogFileOpenFailedMessage", ex.Message],
                _localizationService["LicenseErrorTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            // GetDirectoryName returns null when the session path has no directory part, so the
            // application folder is used instead.
            var logDir = Path.GetDirectoryName(LogService.SessionLogFilePath) ?? AppContext.BaseDirectory;
            if (Directory.Exists(logDir))
            {
                // With UseShellExecute, starting a directory path opens it in the shell's file
                // browser.
                Process.Start(new ProcessStartInfo { FileName = logDir, UseShellExecute = true });
            }
            else
            {
                // The same "log file not found" text is reused when the folder itself does not
                // exist.
                MessageBox.Show(
                    _localizationService["LogFileNotFoundMessage"],
                    _localizationService["LicenseErrorTitle"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                _localizationService["LogFileOpenFailedMessage", ex.Message],
                _localizationService["LicenseErrorTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void OpenVariablesReport()
    {
        try
        {
            // The report is always written to the same path in the application folder, so each run
            // overwrites the previous report. A folder without write access makes WriteAllText
            // throw, and the catch below reports it.
            var reportPath = Path.Combine(AppContext.BaseDirectory, "variables_report.txt");
            // Local time is used for the header, so the report shows the user's wall-clock time.
            var timestamp = DateTime.Now;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== PRIVETRO VARIABLES REPORT ===");
            sb.AppendLine($"Generated: {timestamp:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Runtime State]");
            sb.AppendLine($"IsConnected={IsConnected}");
            sb.AppendLine($"ConnectionStatus={ConnectionStatus}");
            sb.AppendLine($"IsPro={IsPro}");
            sb.AppendLine($"SelectedComPort={SelectedComPort}");
            sb.AppendLine($"CurrentGear={CurrentGear}");
            // F2 and F4 fix the number of decimals, so live values such as VirtualSpeed 12.3456
            // are written as 12.35 and stay easy to compare.
            sb.AppendLine($"VirtualSpeed={VirtualSpeed:F2}");
            sb.AppendLine($"CurrentPowerMode={CurrentPowerMode}");
            sb.AppendLine($"SpeedDisplayText={SpeedDisplayText}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Live Inputs]");
            sb.AppendLine($"SteeringInput={SteeringInput:F4}");
            sb.AppendLine($"ThrottleInput={ThrottleInput:F4}");
            sb.AppendLine($"BrakeInput={BrakeInput:F4}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Profile Selection]");
            sb.AppendLine($"CurrentProfileIndex={_config.CurrentProfileIndex}");
            // The profile names are read through _config.CurrentBuggyProfile and
            // CurrentInputProfile, so the report shows whichever profiles are selected when it is
            // generated.
            sb.AppendLine($"CurrentBuggyProfileName={_config.CurrentBuggyProfile.Name}");
            sb.AppendLine($"CurrentInputProfileName={_config.CurrentInputProfile.Name}");
            sb.AppendLine($"BuggyProfilesCount={_config.BuggyProfiles.Count}");
            sb.AppendLine($"InputProfilesCount={_config.InputProfiles.Count}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Input Profile]");
            sb.AppendLine($"SteeringDevice={_config.CurrentInputProfile.SteeringDevice}");
            sb.AppendLine($"ThrottleDevice={_config.CurrentInputProfile.ThrottleDevice}");
            sb.AppendLine($"BrakeDevice={_config.CurrentInputProfile.BrakeDevice}");
            sb.AppendLine($"SteeringTrim={_config.CurrentInputProfile.SteeringAxis.Trim:F4}");
            sb.AppendLine($"SteeringExpo={_config.CurrentInputProfile.SteeringAxis.Expo:F4}");
            sb.AppendLine($"ThrottleExpo={_config.CurrentInputProfile.ThrottleAxis.Expo:F4}");
            sb.AppendLine($"BrakeExpo={_config.CurrentInputProfile.BrakeAxis.Expo:F4}");
            sb.AppendLine($"ThrottleDeadZone={_config.CurrentInputProfile.ThrottleAxis.DeadZone:F4}");
            sb.AppendLine($"BrakeDeadZone={_config.CurrentInputProfile.BrakeAxis.DeadZone:F4}");
            sb.AppendLine($"VirtualGearboxEnabled={_config.CurrentInputProfile.VirtualGearboxEnabled}");
            sb.AppendLine($"MaxPowerPercentage={_config.CurrentInputProfile.MaxPowerPercentage}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Buggy Calibration]");
            sb.AppendLine($"IsCalibrated={_config.CurrentBuggyProfile.BuggyCalibration.IsCalibrated}");
            sb.AppendLine($"SteeringCenter={_config.CurrentBuggyProfile.BuggyCalibration.SteeringCenter}");
            sb.AppendLine($"SteeringMinLeft={_config.CurrentBuggyProfile.BuggyCalibration.SteeringMinLeft}");
            sb.AppendLine($"SteeringMaxRight={_config.CurrentBuggyProfile.BuggyCalibration.SteeringMaxRight}");
            sb.AppendLine($"ThrottleNeutral={_config.CurrentBuggyProfile.BuggyCalibration.ThrottleNeutral}");
            sb.AppendLine($"ThrottleMin={_config.CurrentBuggyProfile.BuggyCalibration.ThrottleMin}");
            sb.AppendLine($"ThrottleMax={_config.CurrentBuggyProfile.BuggyCalibration.ThrottleMax}");
            sb.AppendLine($"InvertSteering={_config.CurrentBuggyProfile.BuggyCalibration.InvertSteering}");
            sb.AppendLine($"InvertThrottle={_config.CurrentBuggyProfile.BuggyCalibration.InvertThrottle}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Application Settings]");
            sb.AppendLine($"ComPort={_config.ComPort}");
            sb.AppendLine($"Language={_config.Language}");
            sb.AppendLine($"UseImperialUnits={_config.UseImperialUnits}");
            sb.AppendLine($"SimHubIp={_config.SimHubIp}");
            sb.AppendLine($"SimHubUdpPort={_config.SimHubUdpPort}");
            sb.AppendLine($"OverlayLeft={_config.OverlayLeft}");
            sb.AppendLine($"OverlayTop={_config.OverlayTop}");
            sb.AppendLine();

            sb.AppendLine("[THEME: Raw JSON Snapshots]");
            sb.AppendLine("CurrentInputProfile:");
            // Indented JSON dumps of the profiles and the whole config show every serialized
            // setting, including any not listed in the sections above.
            sb.AppendLine(JsonConvert.SerializeObject(_config.CurrentInputProfile, Formatting.Indented));
            sb.AppendLine();
            sb.AppendLine("CurrentBuggyProfile:");
            sb.AppendLine(JsonConvert.SerializeObject(_config.CurrentBuggyProfile, Formatting.Indented));
            sb.AppendLine();
            sb.AppendLine("GlobalConfig:");
            sb.AppendLine(JsonConvert.SerializeObject(_config, Formatting.Indented));

            // Encoding.UTF8 writes a byte-order mark, so the text opens as UTF-8 in the viewer.
            File.WriteAllText(reportPath, sb.ToString(), System.Text.Encoding.UTF8);
            // The path is wrapped in quotes so notepad.exe gets it as one argument even when the
            // application folder contains spaces.
            Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = $"\"{reportPath}\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure while building, writing or opening the report ends here, including
            // serialization errors and file access errors.
            MessageBox.Show(
                _localizationService["VariablesReportGenerationFailedMessage", ex.Message],
                _localizationService["VariablesReportTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Must be called before ElrsLoop runs, and pairs with StopLoop. It resets all arming state so
    /// each session starts disarmed and out of failsafe, whatever the previous session left behind.
    /// </summary>
    private void StartLoop()
    {
        // Throttle is held at zero until ElrsLoop sees the pedal at or below
        // ThrottleSafetyReleaseThreshold. This keeps a pressed pedal at start-up from driving the
        // buggy.
        _throttleSafetyHold = true;
        IsArmed = false;
        IsInFailsafe = false;
        ArmingCountdown = 0;
        // DateTime.MinValue marks "no press in progress" for the arming hold timer used by
        // UpdateArmingStateMachine.
        _armingButtonPressStartUtc = DateTime.MinValue;
        _armingButtonWasPressedLastTick = false;
        _armingButtonReadErrorLogged = false;
        // Require the arming button to be seen released before the first arming press, so a button
        // that is already held when the loop starts cannot arm.
        _armingButtonSeenReleased = false;
        // The arming button's device is initialized here so UpdateArmingStateMachine can read it
        // from the first tick. A failure is only logged, so the loop still starts and arming stays
        // unavailable.
        var armingButton = _config.CurrentInputProfile.ArmingButton;
        if (armingButton.IsValid())
        {
            try
            {
                _input.InitializeDevice(armingButton.DeviceGuid);
            }
            catch (Exception ex)
            {
                LogService.LogError($"Failed to initialize arming button device {armingButton.DeviceGuid}: {ex.Message}", ex);
            }
        }

        InitCameraServoButtons();
        _demoLimiter.BeginSessionIfNeeded();

        // A fresh token source per session is needed because StopLoop disposes the previous one.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Task.Run puts the loop on a pool thread, so its 10 ms cadence does not depend on the UI
        // thread. _loopTask is kept so StopLoop can wait for it.
        _loopTask = Task.Run(() => ElrsLoop(token));
    }

    private void StopLoop()
    {
        // Cancelling signals the loop, and the wait lets its last tick finish before the state
        // below is reset. That tick can be inside SetOnUi, waiting for this thread, so the wait
        // keeps the dispatcher running until the loop has ended.
        _cts?.Cancel();
        // If the loop was never started there is nothing to wait for, and only the state reset
        // below runs.
        if (_loopTask != null)
        {
            // PushFrame runs a nested dispatcher loop until Continue becomes false. UI work queued
            // by the loop's last tick still runs, while this method does not return until the task
            // completes.
            var loopEnded = new DispatcherFrame();
            // The continuation runs on TaskScheduler.Default, not the dispatcher, so it can end
            // the frame even while the UI thread is inside PushFrame. It fires however the task
            // ends.
            _loopTask.ContinueWith(_ => loopEnded.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(loopEnded);
        }
        // The source is disposed only after the loop has ended, so the loop never reads a disposed
        // token.
        _cts?.Dispose();
        _cts = null;
        IsArmed = false;
        IsInFailsafe = false;
        ArmingCountdown = 0;
        _armingButtonPressStartUtc = DateTime.MinValue;
        _armingButtonWasPressedLastTick = false;
        _demoLimiter.OnLoopStopped();
        // Clearing the demo limit flag here means the UI does not keep showing a throttle limit
        // after the loop has stopped.
        SetDemoThrottleLimited(false);
    }

    /// <summary>
    /// Idempotent teardown. The _isShuttingDown flag makes any second call return at once, so
    /// window-close and application-exit paths can both call it.
    /// </summary>
    public void Shutdown()
    {
        if (_isShuttingDown)
        {
            return;
        }

        _isShuttingDown = true;

        // Cancel any in-progress shift button capture so the event handler is detached
        CancelShiftButtonCapture();

        // The UI timer is stopped before the loop, so no timer tick can run against state that
        // StopLoop is resetting.
        _uiTimer?.Stop();

        // Stop the background UI update task before disposing its CancellationTokenSource
        if (_uiUpdateCts != null)
        {
            // Cancel is guarded so that a failure there does not stop Dispose and the rest of the
            // teardown from running.
            try { _uiUpdateCts.Cancel(); } catch { }
            _uiUpdateCts.Dispose();
            _uiUpdateCts = null;
        }

        // The loop is stopped before input reading stops and FFB is disabled. Otherwise a last
        // tick could apply a centering force after it was turned off.
        StopLoop();
        _inputReading.StopReading();
        // Force feedback is switched off explicitly so the wheel is not left holding the last
        // spring or wall force after exit.
        _input.DisableSteeringForceFeedback(_config.CurrentInputProfile.SteeringAxis.DeviceGuid);
        FfbOutputPercent = 0;

        if (_buggyOverlayWindow is null)
        {
            return;
        }

        var dispatcher = _buggyOverlayWindow.Dispatcher;
        // The overlay window belongs to its own dispatcher. It is closed directly when already on
        // that thread, and through a synchronous Invoke otherwise, so it is closed before Shutdown
        // returns.
        if (dispatcher.CheckAccess())
        {
            _buggyOverlayWindow.Close();
        }
        else
        {
            dispatcher.Invoke(() => _buggyOverlayWindow.Close());
        }
    }

    /// <summary>
    /// One iteration per tick until the token is cancelled. Every exception inside a tick is
    /// caught, so the loop only ends by cancellation, and a failed tick leaves the buggy in
    /// propulsion failsafe rather than stopping output updates.
    /// </summary>
    private void ElrsLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // _sendToComEnabled selects between full control output and a reduced mode. The
                // reduced mode only keeps the wheel spring and telemetry going.
                if (_sendToComEnabled)
                {
                    // While the link is down the tick tries to reconnect and then restarts.
                    // Thread.Sleep replaces the bottom wait because continue skips it, so
                    // reconnect attempts are spaced about 10 ms apart.
                    if (!_elrs.IsConnected)
                    {
                        SetSafetyState(SafetyState.LinkRecovering, "RECOVERING LINK");
                        UpdateConnectionState(false, "RECOVERING LINK");
                        TryAutoReconnectElrs();
                        Thread.Sleep(10);
                        continue;
                    }

                    // Health flags and values are copied once per tick, so every later step in the
                    // tick works from the same snapshot even if _inputReading updates meanwhile.
                    var steeringHealthy = _inputReading.IsSteeringInputHealthy;
                    var propulsionHealthy = _inputReading.IsPropulsionInputHealthy;
                    var steeringInput = _inputReading.SteeringInput;
                    var throttleInput = _inputReading.ThrottleInput;
                    var brakeInput = _inputReading.BrakeInput;

                    if (steeringHealthy)
                    {
                        // Only healthy samples refresh the last-valid copies and their timestamps,
                        // which the background hold below falls back on.
                        _lastValidSteeringInput = steeringInput;
                        _lastValidSteeringUtc = DateTime.UtcNow;
                    }

                    if (propulsionHealthy)
                    {
                        _lastValidThrottleInput = throttleInput;
                        _lastValidBrakeInput = brakeInput;
                        _lastValidPropulsionUtc = DateTime.UtcNow;
                    }

                    // Background window handling: hold the last valid inputs for a short while
                    var backgroundHoldActive = false;
                    // The hold applies only while the window is unfocused and at least one input
                    // group is unhealthy. Steering and propulsion are checked separately, so one
                    // group can be held while the other is reported lost.
                    if (!IsWindowFocused)
                    {
                        if (!steeringHealthy || !propulsionHealthy)
                        {
                            var steeringGapMs = (DateTime.UtcNow - _lastValidSteeringUtc).TotalMilliseconds;
                            // For example, if steering turns unhealthy 2 s after its last valid
                            // sample while unfocused, the last valid value is reused and marked
                            // healthy. After 5000 ms without a valid sample the group is treated
                            // as lost.
                            if (steeringGapMs <= 5000)
                            {
                                steeringInput = _lastValidSteeringInput;
                                steeringHealthy = true;
                                backgroundHoldActive = true;
                            }

                            var propulsionGapMs = (DateTime.UtcNow - _lastValidPropulsionUtc).TotalMilliseconds;
                            if (propulsionGapMs <= 5000)
                            {
                                throttleInput = _lastValidThrottleInput;
                                brakeInput = _lastValidBrakeInput;
                                propulsionHealthy = true;
                                backgroundHoldActive = true;
                            }
                        }
                    }

                    // Unhealthy inputs fall back to neutral: steering 0.5, the middle of its 0..1
                    // range, and zero throttle and brake.
                    var steering = steeringHealthy ? steeringInput : 0.5;
                    var throttle = propulsionHealthy ? throttleInput : 0.0;
                    var brake = propulsionHealthy ? brakeInput : 0.0;
                    string? safetyOverrideStatus = null;

                    // The arming state machine updates IsArmed, IsInFailsafe and ArmingCountdown,
                    // which are read right after.
                    UpdateArmingStateMachine();

                    // Force neutral throttle if not armed
                    if (_config.ArmingRequired && !IsArmed)
                    {
                        // Without arming, throttle is forced to zero but brake is kept, unless the
                        // state is failsafe, where brake is zeroed as well.
                        throttle = 0;
                        // The status text is chosen in priority order: failsafe, then a missing
                        // arm button, then a running countdown, then plain disarmed.
                        if (IsInFailsafe)
                        {
                            brake = 0;
                            SetSafetyState(SafetyState.WaitingForArming, "FAILSAFE - HOLD ARM 3s TO RECOVER");
                        }
                        else if (!_config.CurrentInputProfile.ArmingButton.IsValid())
                        {
                            SetSafetyState(SafetyState.WaitingForArming, "ARMING - CONFIGURE ARM BUTTON");
                        }
                        else if (ArmingCountdown > 0)
                        {
                            SetSafetyState(SafetyState.WaitingForArming, $"ARMING... {ArmingCountdown}");
                        }
                        else
                        {
                            SetSafetyState(SafetyState.WaitingForArming, "DISARMED - HOLD ARM BUTTON 3s");
                        }
                    }

                    if (_throttleSafetyHold)
                    {
                        // Release checks the raw throttleInput, not the throttle already zeroed by
                        // arming. The pedal can therefore be confirmed at rest while the buggy is
                        // still disarmed.
                        if (propulsionHealthy && throttleInput <= ThrottleSafetyReleaseThreshold)
                        {
                            _throttleSafetyHold = false;
                            LogService.LogInfo("Throttle safety hold released - pedal confirmed at rest.");
                        }
                        else
                        {
                            throttle = 0;
                            // The hold message is shown only when arming is not blocking. A
                            // disarmed user keeps seeing the arming prompt, which must be handled
                            // first.
                            if (!_config.ArmingRequired || IsArmed)
                            {
                                SetSafetyState(SafetyState.ThrottleSafetyHold, "SAFETY HOLD - RELEASE THROTTLE");
                            }
                        }
                    }

                    // Speed limit for safe operation (Free version)
                    var demoResult = _demoLimiter.Apply(throttle, brake, _sendToComEnabled, propulsionHealthy);
                    // The demo limiter can lower throttle and brake. Its status replaces the
                    // override text only when non-null, and Limited drives the UI flag.
                    throttle = demoResult.Throttle;
                    brake = demoResult.Brake;
                    safetyOverrideStatus = demoResult.Status ?? safetyOverrideStatus;
                    SetDemoThrottleLimited(demoResult.Limited);

                    // --- Buggy calibration mapping ---
                    var cal = _config.BuggyCalibration;

                    // Apply virtual trim to the normalized input before calculating PWM
                    var steeringTrimmed = Math.Clamp(steering + _config.CurrentInputProfile.SteeringAxis.Trim, 0.0, 1.0);
                    // Each side's span from center is at least 1, and the larger side sets
                    // halfRange. The shorter side is then cut off by the min/max clamp further
                    // down. Example: center 1500, left 1000 and right 2000 give 500 on both sides.
                    var leftRange = Math.Max(1, Math.Abs(cal.SteeringCenter - cal.SteeringMinLeft));
                    var rightRange = Math.Max(1, Math.Abs(cal.SteeringMaxRight - cal.SteeringCenter));
                    var halfRange = Math.Max(leftRange, rightRange);
                    // A calibration with MaxRight below MinLeft reverses the servo, and direction
                    // -1 flips the PWM offset to match.
                    var steeringDirection = cal.SteeringMaxRight >= cal.SteeringMinLeft ? 1 : -1;
                    // Maps 0..1 to -1..1 around center: 0.75 becomes 0.5. The FFB copy uses the
                    // untrimmed, clamped steering, so trim moves the servo but not the wheel's
                    // force centre.
                    double steeringPwmNormalized = (steeringTrimmed - 0.5) * 2.0;
                    double steeringForFfbNormalized = (Math.Clamp(steering, 0.0, 1.0) - 0.5) * 2.0;

                    // Scale by the configured wheel rotation (900 degrees = 1:1)
                    var angleScale = 900.0 / Math.Clamp(_config.CurrentInputProfile.SteeringAngleDegrees, 180.0, 900.0);
                    // Example: SteeringAngleDegrees 450 gives angleScale 2, so a normalized 0.5
                    // becomes 1.0. Only half the physical wheel rotation is then needed for full
                    // lock, and anything beyond that is clipped at ±1.
                    steeringPwmNormalized = Math.Clamp(steeringPwmNormalized * angleScale, -1.0, 1.0);
                    steeringForFfbNormalized = Math.Clamp(steeringForFfbNormalized * angleScale, -1.0, 1.0);

                    // Speed-dependent centering spring:
                    // The faster the car moves (VirtualSpeed in km/h), the harder the wheel is to turn
                    double speedFactor = Math.Clamp(Math.Abs(_physics.VirtualSpeed) / GetSpringSpeedReferenceKmh(), 0.0, 1.0);
                    // Example: VirtualSpeed 30 with a reference of 60 gives speedFactor 0.5. Base
                    // strength 1 plus factor 2 × 0.5 gives 2, and the 0..5 result is later divided
                    // by 5.
                    double effectiveSpringStrength = Math.Clamp(SteeringSpringStrength + (SteeringSpringSpeedFactor * speedFactor), 0.0, 5.0);

                    // FFB Generation
                    if (!_isFfbTesting && !_ffbCalibrating)
                    {
                        var telemetryFrame = _telemetry?.LastFrame;
                        // Real FFB needs the unlocked feature, the profile switch and a calibrated
                        // table. ValidFfbTable returns null when no usable table exists, which
                        // selects the simulated path.
                        var realCurve = (IsTrueFeelUnlocked && _config.CurrentInputProfile.RealFfbEnabled)
                            ? ValidFfbTable()
                            : null;

                        // Telemetry must have a frame no older than RealFfbStaleMs. A negative age
                        // also counts as unusable.
                        if (realCurve != null && telemetryFrame is not null &&
                            _telemetry.MillisecondsSinceLastFrame >= 0 &&
                            _telemetry.MillisecondsSinceLastFrame < RealFfbStaleMs)
                        {
                            // Real FFB: steer the wheel toward the difference between the commanded
                            // steering for the PWM actually sent and the steering the car reports.
                            var actualSteer = Math.Clamp(telemetryFrame.Steer, -1.0, 1.0);
                            // _lastSentSteerPwm still holds the PWM sent on the previous tick,
                            // because it is updated only after this block. The lookup therefore
                            // compares the car's reported steer with what was last actually
                            // commanded.
                            var commandedSteer = FfbTableLookup(realCurve, _lastSentSteerPwm);
                            var realTorqueNorm = commandedSteer - actualSteer;

                            var deadzone = Math.Clamp(_config.CurrentInputProfile.RealFfbDeadzone, 0.0, 0.5);
                            // Deadzone with offset: a difference of 0.3 with deadzone 0.1 becomes
                            // 0.2, so the torque grows from zero at the deadzone edge rather than
                            // jumping.
                            if (Math.Abs(realTorqueNorm) <= deadzone)
                            {
                                realTorqueNorm = 0;
                            }
                            else
                            {
                                realTorqueNorm -= Math.Sign(realTorqueNorm) * deadzone;
                            }

                            var realGain = Math.Clamp(_config.CurrentInputProfile.RealFfbGain, 0.0, 3.0);
                            var realTorqueNormalized = Math.Clamp(realTorqueNorm * realGain, -1.0, 1.0);

                            // Exponential low-pass. Each tick the filtered value moves
                            // RealFfbLpAlpha of the way to the target. With alpha 0.2 and target
                            // 0.4 from 0 it reaches 0.08, then 0.144. The filter state carries
                            // across ticks.
                            _realFfbFiltered += (realTorqueNormalized - _realFfbFiltered) * RealFfbLpAlpha;
                            var ffbForceNormalized = _realFfbFiltered;

                            ffbForceNormalized = Math.Clamp(ffbForceNormalized * FfbEffectsFactor(), -1.0, 1.0);
                            if (_inputReading.SteeringOverrun > 0)
                            {
                                // Overrun: push fully against the over-travel.
                                ffbForceNormalized = steeringForFfbNormalized >= 0 ? 1.0 : -1.0;
                            }
                            // Real FFB passes the signed torque as the force and a fixed strength
                            // of 1.0, so the torque value alone sets the magnitude.
                            _input.ApplySteeringCenteringForce(_config.CurrentInputProfile.SteeringAxis.DeviceGuid, ffbForceNormalized, 1.0);
                            FfbOutputPercent = Math.Clamp(Math.Abs(ffbForceNormalized) * 100, 0, 100);
                            FfbModeLabel = "Real (TrueFeel)";
                            _lastFfbUpdateUtc = DateTime.UtcNow;
                        }
                        else
                        {
                            // Simulated FFB: speed-scaled centering spring, an end-stop wall beyond 78% of
                            // wheel travel, and a soft overrun wall while the input is over-travelled.
                            double finalStrength = Math.Clamp(effectiveSpringStrength / 5.0, 0.0, 1.0);
                            double forceNormalized = steeringForFfbNormalized;

                            var absSteering = Math.Abs(steeringForFfbNormalized);
                            var endStop = Math.Clamp(_config.CurrentInputProfile.FfbEndStopStrength, 0.0, 1.0);
                            var endStopFloor = 0.7 * endStop;
                            double strength = finalStrength;
                            if (absSteering > 0.78)
                            {
                                // Above 78% travel the strength rises quadratically toward full.
                                // Example: base 0.5, steering 0.89 gives t 0.5 and t² 0.25, and
                                // endStop 1 gives a floor of 0.7, so strength is 0.5 + 0.5 × 0.25
                                // × 0.7 = 0.5875.
                                var t = (absSteering - 0.78) / (1.0 - 0.78);
                                strength = finalStrength + (1.0 - finalStrength) * (t * t) * endStopFloor;
                            }
                            strength *= FfbEffectsFactor();
                            strength = Math.Clamp(strength, 0.0, 1.0);

                            var overrun = _inputReading.SteeringOverrun;
                            if (overrun > 0)
                            {
                                // The overrun wall is blended in by the overrun amount. With
                                // endStop 0.3 the wall is 0.8, so strength 0.5 with overrun 0.5
                                // becomes 0.65, and the force pushes fully against the over-travel
                                // direction.
                                var wall = Math.Min(1.0, 0.5 + endStop);
                                strength += Math.Max(0.0, wall - strength) * overrun;
                                forceNormalized = steeringForFfbNormalized >= 0 ? 1.0 : -1.0;
                            }
                            strength = Math.Clamp(strength, 0.0, 1.0);

                            _input.ApplySteeringCenteringForce(_config.CurrentInputProfile.SteeringAxis.DeviceGuid, forceNormalized, strength);
                            FfbOutputPercent = Math.Clamp(Math.Abs(forceNormalized) * strength * 100, 0, 100);
                            // The label explains why simulated FFB is used when real FFB is
                            // enabled: either no calibration table exists or telemetry has gone
                            // stale.
                            FfbModeLabel = IsTrueFeelUnlocked && _config.CurrentInputProfile.RealFfbEnabled
                                ? (realCurve == null ? "Simulated (calibrate FFB)" : "Simulated (telemetry stale)")
                                : "Simulated";
                            _lastFfbUpdateUtc = DateTime.UtcNow;
                        }
                    }

                    // Map to PWM around the calibrated center, clamped to the calibrated limits
                    var steeringPwm = (int)Math.Round(steeringPwmNormalized * halfRange * steeringDirection);
                    var steeringMin = Math.Min(cal.SteeringMinLeft, cal.SteeringMaxRight);
                    var steeringMax = Math.Max(cal.SteeringMinLeft, cal.SteeringMaxRight);
                    steeringPwm = Math.Clamp(cal.SteeringCenter + steeringPwm, steeringMin, steeringMax);
                    // During FFB calibration a fixed override PWM replaces the computed steering,
                    // still kept inside the calibrated limits.
                    if (_ffbCalOverridePwm.HasValue)
                    {
                        steeringPwm = Math.Clamp(_ffbCalOverridePwm.Value, steeringMin, steeringMax);
                    }

                    // Stored for the next tick's real-FFB lookup.
                    _lastSentSteerPwm = steeringPwm;

                    // Six auxiliary slots. A slot without a device GUID sends the fixed value 992.
                    var auxPwms = new int[6];
                    for (int i = 0; i < 6; i++)
                    {
                        var auxAxis = _config.AuxiliaryAxes[i];
                        if (!string.IsNullOrEmpty(auxAxis.DeviceGuid))
                        {
                            // Conversion truncates: with the 172..1811 range noted below, an input
                            // of 0.5 gives 172 + (int)819.5 = 991.
                            double auxNormalized = ReadNormalizedInput(auxAxis);
                            // Map auxiliary axes to the extended CRSF scale
                            auxPwms[i] = ElrsPwmMin + (int)(auxNormalized * (ElrsPwmMax - ElrsPwmMin)); // extended: 172..1811
                        }
                        else
                        {
                            auxPwms[i] = 992;
                        }
                    }

                    int throttlePwm;
                    if (propulsionHealthy)
                    {
                        // CalculatePhysics turns throttle and brake into the throttle PWM, which
                        // also advances the virtual speed used for the speed-dependent spring.
                        throttlePwm = _physics.CalculatePhysics(throttle, brake);
                        var safetyStatus = backgroundHoldActive ? "LIVE - BACKGROUND HOLD" : "LIVE";
                        // A non-empty demo status replaces the LIVE text, so limiting is visible
                        // even while the buggy is live.
                        if (!string.IsNullOrWhiteSpace(safetyOverrideStatus))
                        {
                            safetyStatus = safetyOverrideStatus;
                        }

                        SetSafetyState(SafetyState.Live, safetyStatus);
                    }
                    else
                    {
                        // On propulsion loss the physics step still runs with zero input, so
                        // virtual speed keeps decaying, while the output is pinned to the
                        // calibrated throttle neutral.
                        _physics.CalculatePhysics(0, 0);
                        throttlePwm = _config.BuggyCalibration.ThrottleNeutral;
                        SetSafetyState(SafetyState.PropulsionFailsafe, "FAILSAFE - PROPULSION INPUT LOST");
                    }

                    // FFB calibration always forces throttle neutral, whatever the inputs, so the
                    // buggy cannot move while the wheel is being calibrated.
                    if (_ffbCalibrating)
                    {
                        throttlePwm = _config.BuggyCalibration.ThrottleNeutral;
                    }

                    // Re-centered virtual throttle trim/offset applied with safety gating
                    bool isOutputInSafeState = _throttleSafetyHold ||
                                               (_config.ArmingRequired && !IsArmed) ||
                                               IsInFailsafe ||
                                               _ffbCalibrating;

                    var throttleTrim = _config.CurrentInputProfile.ThrottleAxis.Trim;
                    if (!isOutputInSafeState && Math.Abs(throttleTrim) > 0.0001)
                    {
                        var throttleRangeAbs = Math.Abs(_config.BuggyCalibration.ThrottleMax - _config.BuggyCalibration.ThrottleMin);
                        // Trim is a fraction of half the throttle span. Example: trim 0.1 with
                        // ThrottleMin 1000 and Max 2000 gives round(0.1 × 1000 × 0.5) = 50 ticks.
                        // The result is clamped to the protocol range, not the calibrated one.
                        var throttleTrimPwmOffset = (int)Math.Round(throttleTrim * throttleRangeAbs * 0.5);
                        throttlePwm = Math.Clamp(throttlePwm + throttleTrimPwmOffset, ElrsPwmMin, ElrsPwmMax);
                    }

                    // Telemetry receives steering recentered to -1..1, together with the final
                    // PWMs and link state, so it reflects what is about to be sent.
                    _physics.SendExtendedTelemetry((steering - 0.5) * 2.0, throttle, brake, steeringPwm, throttlePwm, auxPwms, _elrs.IsConnected, IsPro);

                    // --- TX to ELRS module ---
                    SteeringPwm = steeringPwm;
                    // The UI properties are set before the swap below, so the display always shows
                    // steering and throttle in their logical roles.
                    ThrottlePwm = throttlePwm;

                    // Off-road profile support: swap steering and throttle if device roles are swapped
                    var outSteer = steeringPwm;
                    var outThrottle = throttlePwm;
                    // The swap changes only which output channel each value goes to. Calibration,
                    // trim and safety gating were all applied to the unswapped values.
                    if (_config.BuggyCalibration.SwapSteeringThrottle)
                    {
                        outSteer = throttlePwm;
                        outThrottle = steeringPwm;
                    }

                    // Channel-routing overlay (may be null).
                    var routingOverlay = BuildRoutingOverlay();

                    // Camera servo adjustments on top of the routing overlay.
                    routingOverlay = ApplyCameraServo(routingOverlay);

                    // AUX9 (ch13): 992 by default. Adaptive VTX power (TrueFeel) uses it, or an
                    // extended AUX channel, as a link-quality slot instead.
                    int aux8Extended = 992;
                    var vtxPowerEnabled = IsTrueFeelUnlocked && _config.AdaptiveVtxPowerEnabled && _videoLink is not null;
                    if (vtxPowerEnabled)
                    {
                        // The VTX channel is clamped to 3..8, and 5 is remapped to 3. Channel 3
                        // uses the standard AUX9 slot, while 4, 6, 7 and 8 map to extended indices
                        // 0, 2, 3 and 4.
                        var vtxCh = Math.Clamp(_config.AdaptiveVtxPowerChannel, 3, 8);
                        if (vtxCh == 5) vtxCh = 3;
                        // A stale link or a score below 1.0 is treated as 1000. Example: a score
                        // of 1500 gives lqFrac 0.5, and valueTicks lands halfway between
                        // ElrsPwmMin and ElrsPwmMax.
                        var linkScore = _videoLink!.IsLinkFresh ? _videoLink.LinkScoreAlink : 1000.0;
                        if (linkScore < 1.0) linkScore = 1000.0;
                        var lqFrac = (Math.Clamp(linkScore, 1000.0, 2000.0) - 1000.0) / 1000.0;
                        var valueTicks = (int)Math.Round(ElrsPwmMin + lqFrac * (ElrsPwmMax - ElrsPwmMin));

                        // Heartbeat: the slot alternates between a low and a high tick value every
                        // VtxHbPeriodMs so the whole link can be verified at a glance.
                        if ((DateTime.UtcNow - _vtxHbToggleUtc).TotalMilliseconds >= VtxHbPeriodMs)
                        {
                            _vtxHbPhase = !_vtxHbPhase;
                            _vtxHbToggleUtc = DateTime.UtcNow;
                        }
                        int vtxLo, vtxHi;
                        // Near either end of the range the low/high pair is shifted inward, so
                        // both values stay within ElrsPwmMin..ElrsPwmMax while keeping the same 2
                        // × VtxHbHalfTicks spacing.
                        if (valueTicks <= ElrsPwmMin + VtxHbHalfTicks)
                        {
                            vtxLo = ElrsPwmMin; vtxHi = ElrsPwmMin + 2 * VtxHbHalfTicks;
                        }
                        else if (valueTicks >= ElrsPwmMax - VtxHbHalfTicks)
                        {
                            vtxLo = ElrsPwmMax - 2 * VtxHbHalfTicks; vtxHi = ElrsPwmMax;
                        }
                        else
                        {
                            vtxLo = valueTicks - VtxHbHalfTicks; vtxHi = valueTicks + VtxHbHalfTicks;
                        }
                        valueTicks = _vtxHbPhase ? vtxHi : vtxLo;
                        if (vtxCh == 3)
                        {
                            aux8Extended = valueTicks;      // standard AUX9 channel (ch13)
                        }
                        else
                        {
                            auxPwms[vtxCh - 4] = valueTicks; // extended group 0..5
                        }
                        // The VTX slot owns its channel; clear any routing for that channel.
                        if (routingOverlay != null && (vtxCh - 1) < routingOverlay.Length)
                        {
                            routingOverlay[vtxCh - 1] = -1;
                        }
                    }

                    _elrs.SendChannels(outSteer, outThrottle, aux8Extended,
                        auxPwms[0], auxPwms[1], auxPwms[2], auxPwms[3], auxPwms[4],
                        routingOverlay);

                    // Connection is checked again after sending, so a link lost during
                    // SendChannels is reported on this tick rather than the next.
                    if (!_elrs.IsConnected)
                    {
                        SetSafetyState(SafetyState.LinkRecovering, "RECOVERING LINK");
                        UpdateConnectionState(false, "RECOVERING LINK");
                    }
                    else
                    {
                        UpdateConnectionState(true, "CONNECTED - LIVE");
                    }
                }
                else
                {
                    // Keep the steering force-feedback output responsive even while the ELRS link is off.
                    if ((DateTime.UtcNow - _lastFfbUpdateUtc).TotalMilliseconds >= 100)
                    {
                        // Unlike the live branch, the plain spring strength is clamped straight to
                        // 0..1, not scaled from 0..5, and no speed term is added.
                        var springOnlyStrength = Math.Clamp(SteeringSpringStrength, 0.0, 1.0);
                        if (springOnlyStrength > 0.001)
                        {
                            // Steering is read directly from the axis here, because _inputReading
                            // values are only used on the sending path.
                            var steeringNormalized = ReadNormalizedInput(_config.CurrentInputProfile.SteeringAxis);
                            steeringNormalized = Math.Clamp(steeringNormalized, 0.0, 1.0);
                            var forceNormalized = (steeringNormalized - 0.5) * 2.0;
                            _input.ApplySteeringCenteringForce(
                                _config.CurrentInputProfile.SteeringAxis.DeviceGuid,
                                forceNormalized,
                                springOnlyStrength);
                            FfbOutputPercent = Math.Clamp(Math.Abs(forceNormalized) * springOnlyStrength * 100.0, 0, 100);
                        }
                        else
                        {
                            // Below 0.001 the force is switched off entirely, rather than applying
                            // an almost-zero spring.
                            _input.DisableSteeringForceFeedback(_config.CurrentInputProfile.SteeringAxis.DeviceGuid);
                            FfbOutputPercent = 0;
                        }

                        _lastFfbUpdateUtc = DateTime.UtcNow;
                    }

                    // Reset physics when not sending
                    _physics.CalculatePhysics(0, 0);
                    // Send telemetry packet even when disconnected
                    _physics.SendExtendedTelemetry(0.0, 0, 0, _config.BuggyCalibration.SteeringCenter, _config.BuggyCalibration.ThrottleNeutral, new int[] { 992, 992, 992, 992, 992, 992 }, false, IsPro);
                }
            }
            catch (Exception ex)
            {
                // A tick that throws resets physics and reports failsafe, and the loop continues.
                // No SendChannels call happens on that tick.
                LogService.LogError("Critical error in ELRS loop, entering propulsion failsafe", ex);
                _physics.CalculatePhysics(0, 0);
                SetSafetyState(SafetyState.PropulsionFailsafe, "FAILSAFE - RUNTIME ERROR");
            }

            // Waiting on the token's handle ends the 10 ms pause as soon as cancellation is
            // requested, so StopLoop does not wait a full interval.
            token.WaitHandle.WaitOne(10);
        }
    }

    private void CheckShiftButtons()
    {
    }

    /// <summary>
    /// Can be raised from any thread. Invoke marshals the window work onto the application
    /// dispatcher and blocks the caller until it finishes. With no application dispatcher the
    /// request is ignored.
    /// </summary>
    private void OnUsageWarningRequested()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.Invoke(() =>
        {
            // Only one warning window is shown at a time. A visible one makes further requests do
            // nothing.
            if (_usageWarningWindow is not null && _usageWarningWindow.IsVisible)
            {
                return;
            }

            _usageWarningWindow = new UsageWarningWindow();
            // Clearing the field on close lets the next request open a new window.
            _usageWarningWindow.Closed += (s, e) => _usageWarningWindow = null;
            _usageWarningWindow.Show();
        });
    }

    [RelayCommand]
    private void RefreshVtxPorts()
    {
        // The list is rebuilt in the order ListComPortsHighestFirst returns. A port that is
        // already selected stays selected even if it no longer appears.
        VtxComPorts.Clear();
        foreach (var port in _vtxProvisioning.ListComPortsHighestFirst())
            VtxComPorts.Add(port);
        if (string.IsNullOrEmpty(VtxSelectedComPort) && VtxComPorts.Count > 0)
            VtxSelectedComPort = VtxComPorts[0];
    }

    [RelayCommand]
    private async Task ConfigureVtx()
    {
        // Without a Pro licence, nothing is sent to the VTX and only the status text is set.
        if (!IsPro) { VtxStatusText = "A PriveTro-PRO licence is required " +
            "to configure the VTX. Activate it in the LICENSE tab."; return; }

        // If no port is selected, the list is refreshed and its first entry is taken, so the first
        // configure attempt works without a manual refresh.
        var port = VtxSelectedComPort;
        if (string.IsNullOrEmpty(port))
        {
            RefreshVtxPorts();
            port = VtxComPorts.Count > 0 ? VtxComPorts[0] : null;
        }
        if (string.IsNullOrEmpty(port))
        {
            VtxStatusText = "No COM port found. Plug the VTX via " +
                "USB and click the refresh button.";
            return;
        }

        var profile = _vtxProvisioning.LoadProfile();
        // The link ID is derived from this machine's licence ID, so the same computer always
        // derives the same link ID.
        var linkId = _vtxProvisioning.DeriveLinkId(_license.CurrentMachineId);
        // VTX startup power is a percentage of the maximum wire value 58.
        var txPower = Math.Clamp((int)Math.Round(
            _config.VtxStartupPowerPercent / 100.0 * 58), 1, 58);
        var bw = string.IsNullOrWhiteSpace(_config.VideoBandwidth)
            ? "20" : _config.VideoBandwidth;

        // Remember the chosen port as the VTX COM port from now on.
        _config.VtxComPort = port;
        // The port is saved before pairing starts, so it is kept whether or not pairing succeeds.
        _configService.Save();

        VtxStatusText = "";
        var force = VtxGenerateNewKey;
        // Progress messages arrive through the callback, each appended as a new line on the UI
        // dispatcher. Only the success flag of the result is used.
        var (ok, _) = await _vtxProvisioning.PairAsync(
            port, _config.VideoChannel, txPower, bw, linkId, profile,
            force, m => System.Windows.Application.Current?.Dispatcher
                .Invoke(() => VtxStatusText += m + "\n"));

        if (ok)
        {
            // Point the video receiver at the paired key.
            if (_vtxProvisioning.Keys.HasPair)
            {
                // A paired key sets VideoKeyPath to the ground-side key path. Without a pair the
                // path is cleared, which falls back to the default key.
                _config.VideoKeyPath = _vtxProvisioning.Keys.GsKeyPath;
                VtxStatusText += "\nVTX paired. The video receiver will use this key automatically.";
            }
            else
            {
                _config.VideoKeyPath = "";
                VtxStatusText += "\nVTX configured with the default video key.";
            }
            _configService.Save();
            // The generate-new-key request is reset only after success, so a failed attempt keeps
            // the user's choice for a retry.
            VtxGenerateNewKey = false;
            OnPropertyChanged(nameof(VtxGenerateNewKey));
        }
        else
        {
            VtxStatusText += "\nFailed (see log above). Nothing was changed permanently.";
        }
    }

    [RelayCommand]
    private async Task RevertVtx()
    {
        if (!IsPro) return;
        // The selected port is used first, then the port saved by the last ConfigureVtx.
        var port = !string.IsNullOrEmpty(VtxSelectedComPort) ? VtxSelectedComPort : _config.VtxComPort;
        if (string.IsNullOrEmpty(port)) { VtxStatusText = "No COM port."; return; }
        var profile = _vtxProvisioning.LoadProfile();
        // The status text is not cleared first, so revert progress is appended after any earlier
        // output.
        await _vtxProvisioning.RevertAsync(port, profile,
            m => System.Windows.Application.Current?.Dispatcher.Invoke(() => VtxStatusText += m + "\n"));
    }

    [RelayCommand]
    private void GenerateElrsPhrase()
    {
        // GeneratePhrase only creates the phrase here. It takes effect once the same phrase is set
        // on both the transmitter and the receiver, as the status text says.
        ElrsPhrase = _elrsPairing.GeneratePhrase();
        ElrsStatus = "New phrase generated. Set the SAME phrase on both the TX and the RX.";
    }
}
