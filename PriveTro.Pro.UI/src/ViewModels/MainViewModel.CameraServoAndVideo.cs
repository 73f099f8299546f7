using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using System.Linq;
using System.Windows.Threading;
using PriveTro.Pro.Core.Services.Routing;
using PriveTro.Pro.UI.Views;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ========================================================================
    // CAMERA SERVO — all setters round-trip through CameraServoConfig on the
    // current input profile (persisted), mirroring VtxTxPower/VideoPrerollSeconds
    // ========================================================================
    private CameraServoConfig Cam => _config.CurrentInputProfile.CameraServo ??= new CameraServoConfig();
    public IReadOnlyList<int> CameraServoChannels { get; } = new[] { 4, 6, 7, 8, 9, 10, 11, 12 };
    public bool CameraServoEnabled
    {
        get => Cam.Enabled;
        set { if (Cam.Enabled == value) return; Cam.Enabled = value; _configService.Save(); OnPropertyChanged(); }
    }
    public int CameraServoChannel
    {
        get => Cam.Channel;
        set
        {
            // Channels not allowed by the controller are ignored silently, leaving the previous
            // value in place.
            if (!CameraServoController.IsAllowedChannel(value) || Cam.Channel == value) return;
            Cam.Channel = value;
            _configService.Save();   // save on a discrete dropdown pick is fine
            OnPropertyChanged();
            OnPropertyChanged(nameof(CameraChannelWarning));
        }
    }
    // Sliders fire per pixel: update the in-memory value + live-preview the
    // receiver but debounce disk persistence (500 ms after the drag stops).
    public int CameraRestUs
    {
        get => Cam.RestUs;
        set => SetCameraUs(value, v => Cam.RestUs = v, nameof(CameraRestUs));
    }
    public int CameraLeftUs
    {
        get => Cam.LeftUs;
        set => SetCameraUs(value, v => Cam.LeftUs = v, nameof(CameraLeftUs));
    }
    public int CameraRightUs
    {
        get => Cam.RightUs;
        set => SetCameraUs(value, v => Cam.RightUs = v, nameof(CameraRightUs));
    }
    public double CameraTravelSeconds
    {
        get => Cam.TravelSeconds;
        set
        {
            // Clamped to 0.1–2.0 s and rounded to one decimal, e.g. 0.347 becomes 0.3; the 0.001
            // tolerance then ignores float noise from the slider.
            var v = Math.Round(Math.Clamp(value, 0.1, 2.0), 1);
            if (Math.Abs(Cam.TravelSeconds - v) < 0.001) return;
            Cam.TravelSeconds = v;
            ScheduleCameraSave();
            OnPropertyChanged(); OnPropertyChanged(nameof(CameraTravelText));
        }
    }
    public string CameraTravelText => $"{Cam.TravelSeconds:0.0} s";
    public int CameraFollowSteering
    {
        get => Cam.FollowSteeringPercent;
        set
        {
            var v = Math.Clamp(value, -100, 100);
            if (Cam.FollowSteeringPercent == v) return;
            Cam.FollowSteeringPercent = v;
            ScheduleCameraSave();
            OnPropertyChanged(); OnPropertyChanged(nameof(CameraFollowSteeringText));
        }
    }
    public string CameraFollowSteeringText => $"{Cam.FollowSteeringPercent} %";

    private void SetCameraUs(int value, Action<int> assign, string name)
    {
        // Preview runs on every slider step, before the debounced save, so the servo moves live
        // while the disk write waits for the drag to stop.
        var v = CameraServoController.Clamp(value);
        assign(v);
        _cameraServo.Preview(v, DateTime.UtcNow);
        ScheduleCameraSave();
        OnPropertyChanged(name);
    }

    private void ScheduleCameraSave()
    {
        // The timer is created once and reused; Stop then Start restarts the 500 ms wait, so only
        // the last change in a burst triggers a save.
        _cameraSaveDebounce ??= CreateCameraSaveTimer();
        _cameraSaveDebounce.Stop();
        _cameraSaveDebounce.Start();
    }

    private DispatcherTimer CreateCameraSaveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        t.Tick += (_, _) =>
        {
            // Stopped first so the timer fires once per burst rather than saving every 500 ms.
            t.Stop();
            _configService.Save();
        };
        return t;
    }
    // UI-only hint (not persisted): the selected channel currently belongs
    // to the ACTIVE routing template.
    public string CameraChannelWarning
    {
        get
        {
            try
            {
                if (_config.AdvancedRoutingEnabled && _routingEngine is { HasActiveTemplate: true } &&
                    _routingEngine.ActiveChannels.Contains(Cam.Channel))
                    return _localizationService["CamServoChannelRoutingConflict"];
            }
            catch { /* routing state read best-effort */ }
            return string.Empty;
        }
    }
    public string CameraLeftButtonLabel => ButtonLabel(Cam.LeftButton);
    public string CameraRightButtonLabel => ButtonLabel(Cam.RightButton);
    /// <summary>
    /// The device id is shortened to at most 8 characters; Math.Min guards ids shorter than that.
    /// </summary>
    private string ButtonLabel(ButtonConfig b) => b.IsValid()
        ? $"Device {b.DeviceGuid[..Math.Min(8, b.DeviceGuid.Length)]}… - Button {b.ButtonIndex}"
        : _localizationService["CamServoNotConfigured"];

    public string CameraLeftCaptureLabel => CameraCaptureTarget == "left"
        ? _localizationService["CamServoPress", CameraCaptureRemaining]
        : _localizationService["CamServoConfigure"];
    public string CameraRightCaptureLabel => CameraCaptureTarget == "right"
        ? _localizationService["CamServoPress", CameraCaptureRemaining]
        : _localizationService["CamServoConfigure"];

    // A capture affects both sides' prompt, so raise both labels at once
    // rather than just the changed one.
    private void RaiseCameraCaptureLabels()
    {
        OnPropertyChanged(nameof(CameraLeftCaptureLabel));
        OnPropertyChanged(nameof(CameraRightCaptureLabel));
    }

    // Configure button: wait until no button is held (the neutral baseline,
    // 5 s limit), then take the first press. Requiring the neutral baseline
    // first keeps a button that is already held from being captured.
    // The per-frame countdown drives the button text. A new click cancels
    // the capture in flight (the task's finally resets state).
    [RelayCommand]
    private Task CaptureCameraLeftButton() => CaptureCameraButton("left");

    [RelayCommand]
    private Task CaptureCameraRightButton() => CaptureCameraButton("right");

    [RelayCommand]
    private void ClearCameraLeftButton()
    {
        Cam.LeftButton = new ButtonConfig();
        _configService.Save();
        OnPropertyChanged(nameof(CameraLeftButtonLabel));
    }

    [RelayCommand]
    private void ClearCameraRightButton()
    {
        Cam.RightButton = new ButtonConfig();
        _configService.Save();
        OnPropertyChanged(nameof(CameraRightButtonLabel));
    }

    private async Task CaptureCameraButton(string side)
    {
        // A second click while a capture is running only cancels it; the running task's finally
        // clears the target, so this call starts nothing new.
        if (!string.IsNullOrEmpty(CameraCaptureTarget)) { _cameraCaptureCts?.Cancel(); return; }
        _cameraCaptureCts = new System.Threading.CancellationTokenSource();
        var token = _cameraCaptureCts.Token;
        CameraCaptureTarget = side;
        var timeoutAt = DateTime.UtcNow.AddSeconds(5);
        CameraCaptureRemaining = 5;
        var seenNeutral = false;
        var stuck = false;
        string? guid = null;
        int index = -1;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var found = TryFindPressedButton(out var g, out var i);
                // Ceiling makes the countdown read 5,4,3,2,1 rather than dropping to 4 at once;
                // e.g. 4.2 s left shows 5. Math.Max stops a negative value on the last frame.
                var secs = Math.Max(0, (int)Math.Ceiling((timeoutAt - DateTime.UtcNow).TotalSeconds));
                // Assigning only on change avoids re-raising the capture labels every 25 ms poll.
                if (secs != CameraCaptureRemaining)
                    CameraCaptureRemaining = secs;
                // Timing out before any all-released frame means a button was held the whole 5 s,
                // reported as stuck; timing out after the baseline just ends quietly with nothing
                // mapped.
                if (DateTime.UtcNow >= timeoutAt) { stuck = !seenNeutral; break; }
                if (!seenNeutral)
                {
                    if (!found) seenNeutral = true;
                }
                else if (found) { guid = g; index = i; break; }
                // Passing the token makes a cancel interrupt the delay at once; the resulting
                // OperationCanceledException is swallowed below, leaving guid null.
                await Task.Delay(25, token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            CameraCaptureTarget = string.Empty;
            CameraCaptureRemaining = 0;
        }

        if (stuck)
        {
            MessageBox.Show(
                _localizationService["CamServoStuck"],
                _localizationService["CamServoTitle"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached on cancel or on a timeout after the neutral baseline, both with no press taken.
        if (guid == null) return;   // cancelled

        // If the user declines the conflict prompt, the new mapping is dropped and nothing is
        // saved.
        if (!ResolveCameraButtonConflict(side, guid, index)) return;

        var captured = new ButtonConfig { DeviceGuid = guid, ButtonIndex = index };
        if (side == "left") Cam.LeftButton = captured; else Cam.RightButton = captured;
        // The device is initialised so ApplyCameraServo can read the button right away, without
        // waiting for a restart to run InitCameraServoButtons.
        try { _input.InitializeDevice(guid); } catch { /* device may have vanished */ }
        _configService.Save();  // immediate save on explicit user pick
        // Both labels are raised because conflict resolution may have cleared the opposite camera
        // button.
        OnPropertyChanged(nameof(CameraLeftButtonLabel));
        OnPropertyChanged(nameof(CameraRightButtonLabel));
        LogService.LogInfo($"Camera servo {side} button mapped: device {guid}, button {index}.");
    }

    // A button bound to two actions on the same device fires both while held.
    // Before saving the new assignment, check the buttons already in use on
    // this profile: the arming button first, then the shift buttons and the
    // opposite camera button.
    private static bool Same(ButtonConfig b, string guid, int index)
        => b.IsValid() && b.ButtonIndex == index && string.Equals(b.DeviceGuid, guid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false only when the user backs out. An arming clash is handled on its own and
    /// returns before the other checks, so shift and opposite-button clashes are not offered in the
    /// same prompt.
    /// </summary>
    private bool ResolveCameraButtonConflict(string side, string guid, int index)
    {
        var profile = _config.CurrentInputProfile;
        var other = side == "left" ? Cam.RightButton : Cam.LeftButton;
        // The arming button takes priority: offer to move it to the camera servo.
        if (Same(profile.ArmingButton, guid, index))
        {
            if (MessageBox.Show(
                    _localizationService["CamServoConflictArming"],
                    _localizationService["CamServoConflictTitle"],
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return false;
            profile.ArmingButton = new ButtonConfig();
            OnPropertyChanged(nameof(ArmingButtonLabel));
            return true;
        }

        var conflicts = new List<string>();
        if (Same(profile.ShiftUpButton, guid, index)) conflicts.Add(_localizationService["CamServoUseShiftUp"]);
        if (Same(profile.ShiftDownButton, guid, index)) conflicts.Add(_localizationService["CamServoUseShiftDown"]);
        if (Same(other, guid, index)) conflicts.Add(_localizationService[side == "left" ? "CamServoUseRight" : "CamServoUseLeft"]);

        if (conflicts.Count == 0) return true;

        var r = MessageBox.Show(
            _localizationService["CamServoConflictMessage", string.Join(", ", conflicts)],
            _localizationService["CamServoConflictTitle"],
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Closing the dialog without choosing (None) counts as Cancel.
        if (r == MessageBoxResult.Cancel || r == MessageBoxResult.None) return false;
        // Yes clears every clashing binding; No keeps them and still maps the button, so both
        // actions will fire together.
        if (r == MessageBoxResult.Yes)
        {
            if (Same(profile.ShiftUpButton, guid, index)) profile.ShiftUpButton = new ButtonConfig();
            if (Same(profile.ShiftDownButton, guid, index)) profile.ShiftDownButton = new ButtonConfig();
            // Compared against the opposite binding captured on entry, so the check and the clear
            // refer to the same button.
            if (Same(other, guid, index))
            {
                if (side == "left") Cam.RightButton = new ButtonConfig();
                else Cam.LeftButton = new ButtonConfig();
            }
        }
        return true;
    }

    // Reset only the calibration values — enabled/channel/buttons untouched.
    [RelayCommand]
    private void ResetCameraSettings()
    {
        var d = new CameraServoConfig();
        // Each setter clamps, previews and schedules a save; the explicit Save below writes at
        // once, so the pending debounced save later only repeats the same values.
        CameraLeftUs = d.LeftUs;       // property setters persist + preview
        CameraRightUs = d.RightUs;
        CameraTravelSeconds = d.TravelSeconds;
        CameraFollowSteering = d.FollowSteeringPercent;
        _configService.Save();          // sliders debounce; make Reset immediate
    }

    // Reset ONLY the neutral position (slider + held preview), leaving
    // left/right bounds, travel and follow-steering where the user left them.
    [RelayCommand]
    private void ResetCameraCenter()
    {
        var d = new CameraServoConfig();
        // Setting the rest value also previews it, so the servo moves to centre at once.
        CameraRestUs = d.RestUs;
        _configService.Save();
    }

    [RelayCommand]
    private void OpenCameraServo()
    {
        var win = new CameraServoWindow { DataContext = this };
        win.Owner = Application.Current?.MainWindow;
        _cameraPositionTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Removing before adding keeps a single handler when the window is opened more than once,
        // since the timer is shared.
        _cameraPositionTimer.Tick -= CameraPositionTick;
        _cameraPositionTimer.Tick += CameraPositionTick;
        _cameraPositionTimer.Start();
        win.Closed += (_, _) =>
        {
            _cameraPositionTimer?.Stop();
            // Closing stops the position display and writes any slider change still waiting for
            // its debounce.
            _configService.Save();   // flush any debounced slider change on close
        };
        OnPropertyChanged(nameof(CameraChannelWarning));
        win.Show();
    }

    private void CameraPositionTick(object? sender, EventArgs e)
    {
        var pos = _cameraServo.PositionUs;
        // NaN is the controller's "no position" value; this and a lost link both show the not-live
        // text.
        CameraPositionText = double.IsNaN(pos) || !IsConnected
            ? _localizationService["CamServoNotLive"]
            : _localizationService["CamServoPosition", (int)Math.Round(pos)];
    }

    private void InitCameraServoButtons()
    {
        var cam = Cam;
        foreach (var b in new[] { cam.LeftButton, cam.RightButton })
        {
            if (!b.IsValid()) continue;
            try { _input.InitializeDevice(b.DeviceGuid); } catch { /* device disconnected since save? */ }
        }
    }

    private int[]? ApplyCameraServo(int[]? overlay)
    {
        var cam = Cam;
        // A disabled servo or a channel outside the allowed set passes the overlay through
        // unchanged.
        if (!cam.Enabled || !CameraServoController.IsAllowedChannel(cam.Channel)) return overlay;
        var left = ReadCameraButton(cam.LeftButton);
        var right = ReadCameraButton(cam.RightButton);
        double steer = 0;
        if (cam.FollowSteeringPercent != 0)
        {
            // Steering input 0..1 maps to -1..1 with 0.5 as centre, e.g. 0.75 becomes 0.5. Read
            // only when follow-steering is non-zero.
            try { steer = (Math.Clamp(_inputReading.SteeringInput, 0.0, 1.0) - 0.5) * 2; }
            catch { /* input service thread race → centered */ }
        }
        var us = _cameraServo.Update(cam, left, right, DateTime.UtcNow, steer);
        // 16 channels where -1 marks "not overridden"; only the camera channel gets a value.
        // Channel numbers are 1-based, hence Channel - 1.
        overlay ??= Enumerable.Repeat(-1, 16).ToArray();
        overlay[cam.Channel - 1] = RoutingEngine.UsToCrsf(us);
        return overlay;
    }

    private bool ReadCameraButton(ButtonConfig b)
    {
        if (!b.IsValid()) return false;   // unmapped side never pressed
        try { return _input.IsButtonPressed(b.DeviceGuid, b.ButtonIndex); }
        catch { return false; }
    }


    // Advanced Routing: available templates.
    public ObservableCollection<RoutingTemplateInfo> RoutingTemplates { get; } = new();

    public string AppVersion { get; private set; } = "";

    // VTX support (#171). COM ports present on this machine (drives the VTX serial-port ComboBox).
    public ObservableCollection<string> VtxComPorts { get; } = new();

    public int VtxTxPower
    {
        get => _config.VtxTxPower;
        set { if (_config.VtxTxPower != value) { _config.VtxTxPower = value; _configService.Save(); OnPropertyChanged(); } }
    }

    // STARTUP transmit level, percent (0–100), persisted to config.
    public int VtxStartupPowerPercent
    {
        get => _config.VtxStartupPowerPercent;
        set
        {
            var v = Math.Clamp(value, 0, 100);
            if (_config.VtxStartupPowerPercent != v) { _config.VtxStartupPowerPercent = v; _configService.Save(); OnPropertyChanged(); }
        }
    }

    [RelayCommand]
    private void SetVtxStartupPower(string? pct)
    {
        if (int.TryParse(pct, out var v)) VtxStartupPowerPercent = v;
    }

    // Dynamic/adaptive VTX power is a licensed feature (TrueFeel Pro module):
    // a downgraded license stops it WITHOUT deleting the preference,
    // re-enabling later restores the setting.
    public bool AdaptiveVtxPowerEnabled
    {
        get => _config.AdaptiveVtxPowerEnabled;
        set
        {
            if (_config.AdaptiveVtxPowerEnabled != value)
            {
                _config.AdaptiveVtxPowerEnabled = value;
                _configService.Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(DynamicVtxPowerChecked));
            }
        }
    }

    // TrueFeel Pro only: dynamic VTX stops again on a non-Pro license,
    // while the user's preference stays saved.
    public bool DynamicVtxPowerChecked
    {
        // Both the licence and the stored preference must hold; setting only changes the
        // preference, so a locked licence keeps showing unchecked.
        get => IsTrueFeelUnlocked && AdaptiveVtxPowerEnabled;
        set
        {
            AdaptiveVtxPowerEnabled = value;
            // Re-raise so the checkbox reflects the license-gated value.
            OnPropertyChanged(nameof(DynamicVtxPowerChecked));
        }
    }

    public bool VideoPrerollEnabled
    {
        get => _config.VideoPrerollEnabled;
        set { if (_config.VideoPrerollEnabled != value) { _config.VideoPrerollEnabled = value; _configService.Save(); OnPropertyChanged(); } }
    }

    public int VideoPrerollSeconds
    {
        get => _config.VideoPrerollSeconds;
        set { if (_config.VideoPrerollSeconds != value) { _config.VideoPrerollSeconds = value; _configService.Save(); OnPropertyChanged(); } }
    }

    // Refresh the Wi-Fi SSID subtitle every 5 s while not connected.
    // Display only; never touches the adapter.
    private void StartWifiSsidWatch()
    {
        // Only one watch runs; later calls do nothing. The first refresh runs now rather than
        // after 5 s.
        if (_wifiTimer != null) return;
        _wifiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Polling pauses while connected; the last shown SSID stays in place.
        _wifiTimer.Tick += async (_, _) => { if (!IsConnected) await RefreshWifiSsidAsync(); };
        _wifiTimer.Start();
        _ = RefreshWifiSsidAsync();
    }

    // Show the PC's Wi-Fi SSID, colored by whether it is an ExpressLRS network.
    private async Task RefreshWifiSsidAsync()
    {
        // The SSID lookup runs on a worker thread; the properties are set back on the UI thread
        // after the await.
        var ssid = await Task.Run(() => Services.ElrsNetworkFix.CurrentWifiSsid());
        if (string.IsNullOrEmpty(ssid)) { WifiSsidText = _localizationService["WifiNone"]; WifiSsidColor = "#AAAAAA"; }
        else if (ssid.IndexOf("expresslrs", StringComparison.OrdinalIgnoreCase) >= 0)
        { WifiSsidText = _localizationService["WifiElrs", ssid]; WifiSsidColor = "#4CAF50"; }
        else { WifiSsidText = _localizationService["WifiOther", ssid]; WifiSsidColor = "#FFB300"; }
    }

    private void SetElrsResult(bool? ok)
    {
        // null clears the icon and text but leaves the last colour, which has no effect while the
        // text is empty.
        if (!ok.HasValue) { ElrsResultIcon = ""; ElrsResultText = ""; return; }
        ElrsResultIcon = ok.Value ? "✔" : "✖";
        ElrsResultColor = ok.Value ? "#4CAF50" : "#F44336";
        ElrsResultText = _localizationService[ok.Value ? "ElrsResultOk" : "ElrsResultFail"];
    }

    public bool AutoDisconnectIdleEnabled
    {
        get => _config.AutoDisconnectIdleEnabled;
        set
        {
            if (_config.AutoDisconnectIdleEnabled != value)
            {
                _config.AutoDisconnectIdleEnabled = value;
                _configService.Save();
                OnPropertyChanged();
            }
        }
    }

    // True when the current buggy's steering has been calibrated.
    public bool IsBuggyCalibrated => _config.BuggyCalibration.IsCalibrated;

    // True when the current setup is missing config: no pedal input calibrated, or no buggy steering
    // calibrated.
    public bool SetupConfigIncomplete =>
        !_config.CurrentInputProfile.IsInputCalibrated
        || !_config.BuggyCalibration.IsCalibrated;

    // ---------------------------------------------------------------------
    // Safety / arming
    // ---------------------------------------------------------------------

    /// <summary>
    /// Whether explicit ARM is required before throttle is enabled.
    /// Persisted to config.json when toggled.
    /// </summary>
    public bool ArmingRequired
    {
        get => _config.ArmingRequired;
        set
        {
            if (_config.ArmingRequired == value) return;
            // Guard: prevent bypassing the safety lock while a failsafe is active.
            if (!value && IsInFailsafe)
            {
                Core.Services.LogService.LogInfo("ArmingRequired toggle off ignored: app is currently in failsafe state. Disconnect and reconnect to clear failsafe first.");
                OnPropertyChanged();
                return;
            }
            _config.ArmingRequired = value;
            _configService.Save();
            OnPropertyChanged();
            // With the requirement off nothing else would arm, so disarmed would block throttle
            // indefinitely; arm directly.
            if (!value && !IsArmed)
            {
                // Previously locked — user disabling requirement while disarmed → remove block
                IsArmed = true;
            }
            // UX — user just turned the safety ON: tell them how to ARM.
            if (value)
            {
                System.Windows.MessageBox.Show(
                    "Explicit ARM is now required.\n\nYou must map an arming button (Settings → SAFETY, or the Setup tab):\n• HOLD it 3 seconds to ARM (throttle becomes enabled).\n• A short press while armed triggers FAILSAFE (throttle and brake to zero). It doubles as an emergency cut button.\n\nWithout a mapped button the buggy will NOT start.",
                    "Arming enabled", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// Whether to broadcast simulated SimHub telemetry to the buggy.
    /// Persisted to config.json.
    /// </summary>
    public bool SimulatedSimHubEnabled
    {
        get => _config.SimulatedSimHubEnabled;
        set
        {
            if (_config.SimulatedSimHubEnabled != value)
            {
                _config.SimulatedSimHubEnabled = value;
                _configService.Save();
                OnPropertyChanged();
            }
        }
    }

    // ---------------------------------------------------------------------
    // Video receiver
    // ---------------------------------------------------------------------

    private void SetVideoCfg(Action apply, string prop)
    {
        apply();
        _configService.Save();
        OnPropertyChanged(prop);
    }

    public bool VideoLaunchOnConnect
    {
        get => _config.VideoLaunchOnConnect;
        set { if (_config.VideoLaunchOnConnect != value) SetVideoCfg(() => _config.VideoLaunchOnConnect = value, nameof(VideoLaunchOnConnect)); }
    }

    public string VideoExePath
    {
        get => _config.VideoExePath;
        set
        {
            if (_config.VideoExePath != value)
            {
                SetVideoCfg(() => _config.VideoExePath = value, nameof(VideoExePath));
                PrefillVideoKeyFromExe();
            }
        }
    }

    public string VideoDevice
    {
        get => _config.VideoDevice;
        set { if (_config.VideoDevice != value) SetVideoCfg(() => _config.VideoDevice = value, nameof(VideoDevice)); }
    }

    public int VideoChannel
    {
        get => _config.VideoChannel;
        set { if (_config.VideoChannel != value) SetVideoCfg(() => _config.VideoChannel = value, nameof(VideoChannel)); }
    }

    public string VideoBandwidth
    {
        get => _config.VideoBandwidth;
        set { if (_config.VideoBandwidth != value) SetVideoCfg(() => _config.VideoBandwidth = value, nameof(VideoBandwidth)); }
    }

    public string VideoKeyPath
    {
        get => _config.VideoKeyPath;
        set { if (_config.VideoKeyPath != value) SetVideoCfg(() => _config.VideoKeyPath = value, nameof(VideoKeyPath)); }
    }

    public string VideoCodec
    {
        get => _config.VideoCodec;
        set { if (_config.VideoCodec != value) SetVideoCfg(() => _config.VideoCodec = value, nameof(VideoCodec)); }
    }

    public string VideoPanel
    {
        get => _config.VideoPanel;
        set { if (_config.VideoPanel != value) SetVideoCfg(() => _config.VideoPanel = value, nameof(VideoPanel)); }
    }

    public string VideoRfPanel
    {
        get => _config.VideoRfPanel;
        set { if (_config.VideoRfPanel != value) SetVideoCfg(() => _config.VideoRfPanel = value, nameof(VideoRfPanel)); }
    }

    public bool VideoFullscreen
    {
        get => _config.VideoFullscreen;
        set { if (_config.VideoFullscreen != value) SetVideoCfg(() => _config.VideoFullscreen = value, nameof(VideoFullscreen)); }
    }

    public string VideoExtraArgs
    {
        get => _config.VideoExtraArgs;
        set { if (_config.VideoExtraArgs != value) SetVideoCfg(() => _config.VideoExtraArgs = value, nameof(VideoExtraArgs)); }
    }

    public string VideoStatusText
    {
        get => _videoStatusText;
        private set
        {
            if (_videoStatusText != value)
            {
                _videoStatusText = value;
                OnPropertyChanged();
            }
        }
    }

    // When no key file is set yet, pick up a gs.key lying next to the receiver executable.
    private void PrefillVideoKeyFromExe()
    {
        try
        {
            // An existing key path is never overwritten, even if the executable moves.
            if (!string.IsNullOrWhiteSpace(_config.VideoKeyPath)) return;
            var exe = ResolveVideoExe();
            if (exe == null) return;
            var key = Path.Combine(Path.GetDirectoryName(exe)!, "gs.key");
            if (File.Exists(key)) VideoKeyPath = key;
        }
        catch { /* best-effort prefill */ }
    }

    // Extra-argument toggles: each flag is a space-delimited token inside VideoExtraArgs.
    private bool HasVideoArg(string token)
        => (" " + _config.VideoExtraArgs + " ").Contains(" " + token + " ", StringComparison.OrdinalIgnoreCase);

    private void SetVideoArg(string token, bool on, string prop)
    {
        // Padding with spaces matches whole tokens only, e.g. "--csv" is not found inside
        // "--csvx". Multi-word tokens such as "--decode sw" match only with a single space between
        // the words.
        var args = (" " + _config.VideoExtraArgs + " ").Replace(" " + token + " ", " ", StringComparison.OrdinalIgnoreCase).Trim();
        // Appending after removal keeps at most one copy of the token.
        if (on) args = args.Length == 0 ? token : args + " " + token;
        SetVideoCfg(() => _config.VideoExtraArgs = args, nameof(VideoExtraArgs));
        // Also raises the toggle's own name, since it is computed from VideoExtraArgs.
        OnPropertyChanged(prop);
    }

    public bool VideoArgCsv
    {
        get => HasVideoArg("--csv");
        set => SetVideoArg("--csv", value, nameof(VideoArgCsv));
    }

    public bool VideoArgMeasureLatency
    {
        get => HasVideoArg("--measure-latency");
        set => SetVideoArg("--measure-latency", value, nameof(VideoArgMeasureLatency));
    }

    public bool VideoArgGyroStab
    {
        get => HasVideoArg("--gyro-stab");
        set => SetVideoArg("--gyro-stab", value, nameof(VideoArgGyroStab));
    }

    public bool VideoArgDecodeSw
    {
        get => HasVideoArg("--decode sw");
        set => SetVideoArg("--decode sw", value, nameof(VideoArgDecodeSw));
    }

    public bool VideoArgMaximized
    {
        get => HasVideoArg("--maximized");
        set => SetVideoArg("--maximized", value, nameof(VideoArgMaximized));
    }

    [RelayCommand]
    private void LaunchVideoWithSave() => LaunchVideoReceiver(false, true);

    // Configured path first, then the program's own folder.
    private string? ResolveVideoExe()
    {
        // A configured path is used only if the file exists; otherwise the fixed list under the
        // program's folder is searched in order and the first hit wins.
        if (!string.IsNullOrWhiteSpace(_config.VideoExePath) && File.Exists(_config.VideoExePath))
            return _config.VideoExePath;
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var candidate in new[]
                 {
                     Path.Combine(baseDir, "PriveTro-VRX.exe"),
                     Path.Combine(baseDir, "video", "PriveTro-VRX.exe"),
                     Path.Combine(baseDir, "fpv4win.exe"),
                     Path.Combine(baseDir, "video", "fpv4win.exe"),
                 })
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private string VideoProcessName()
    {
        var exe = ResolveVideoExe();
        // With no executable found, looks for processes under the default receiver name.
        return exe != null ? Path.GetFileNameWithoutExtension(exe) : "PriveTro-VRX";
    }

    public bool IsVideoRunning()
    {
        // Any failure to list processes counts as not running.
        try { return System.Diagnostics.Process.GetProcessesByName(VideoProcessName()).Length != 0; }
        catch { return false; }
    }

    [RelayCommand]
    private void LaunchVideo() => LaunchVideoReceiver(false, false);
}
