using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Launches the video receiver app locally. Builds the command line from the persisted
    /// settings: device, channel, bandwidth, gs.key path, codec, panels, fullscreen, preroll
    /// and any extra arguments.
    /// </summary>
    private void LaunchVideoReceiver(bool silent, bool alsoSave = false)
    {
        try
        {
            if (IsVideoRunning())
            {
                VideoStatusText = "Video receiver: already running";
                return;
            }
            string? exe = ResolveVideoExe();
            if (exe == null)
            {
                if (!silent)
                    System.Windows.MessageBox.Show(
                        "Video receiver exe not found. Set its path in the VIDEO tab.",
                        "Video", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                VideoStatusText = "Video receiver: exe not found";
                return;
            }
            string exeDir = Path.GetDirectoryName(exe)!;
            string keyPath = string.IsNullOrWhiteSpace(_config.VideoKeyPath)
                ? Path.Combine(exeDir, "gs.key")
                : _config.VideoKeyPath;

            var args = new List<string>();
            if (!string.IsNullOrWhiteSpace(_config.VideoDevice)) { args.Add("--device"); args.Add(_config.VideoDevice!); }
            if (_config.VideoChannel > 0) { args.Add("--channel"); args.Add(_config.VideoChannel.ToString()); }
            if (!string.IsNullOrWhiteSpace(_config.VideoBandwidth)) { args.Add("--bandwidth"); args.Add(_config.VideoBandwidth!); }
            if (File.Exists(keyPath)) { args.Add("--key"); args.Add(keyPath); }
            if (!string.IsNullOrWhiteSpace(_config.VideoCodec)) { args.Add("--codec"); args.Add(_config.VideoCodec!); }
            args.Add("--autostart");
            if (!string.IsNullOrWhiteSpace(_config.VideoPanel)) { args.Add("--panel"); args.Add(_config.VideoPanel!); }
            if (!string.IsNullOrWhiteSpace(_config.VideoRfPanel)) { args.Add("--rf-panel"); args.Add(_config.VideoRfPanel!); }
            if (_config.VideoFullscreen) args.Add("--fullscreen");
            if (_config.VideoPrerollEnabled)
            {
                args.Add("--preroll"); args.Add("--preroll-seconds"); args.Add(_config.VideoPrerollSeconds.ToString());
                args.Add("--preroll-mode"); args.Add("auto");
            }
            else
            {
                args.Add("--preroll-mode"); args.Add("off");
            }
            if (!string.IsNullOrWhiteSpace(_config.VideoExtraArgs))
                args.AddRange(_config.VideoExtraArgs!.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (alsoSave) args.Add("--save");

            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = exeDir, UseShellExecute = false
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi);
            VideoStatusText = "Video receiver: launched";
            LogService.LogInfo($"Video receiver launched: {exe} {string.Join(" ", args)}");
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to launch video receiver", ex);
            VideoStatusText = "Video receiver: launch failed (see log)";
        }
    }

    /// <summary>
    /// Kills any running video receiver process (by process name regardless of which exe path launched it).
    /// </summary>
    [RelayCommand]
    private void StopVideo()
    {
        try
        {
            var procs = Process.GetProcessesByName(VideoProcessName());
            foreach (var p in procs)
            {
                try { p.Kill(); } catch { /* already gone */ }
            }
            VideoStatusText = "Video receiver: stopped";
        }
        catch (Exception ex)
        {
            LogService.LogError("Failed to stop video receiver", ex);
        }
    }
    [RelayCommand]
    private void BrowseVideoExe()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Executable (*.exe)|*.exe", Title = "Select the video receiver exe"
        };
        if (dlg.ShowDialog() == true) VideoExePath = dlg.FileName;
    }

    [RelayCommand]
    private void BrowseVideoKey()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Key file (*.key)|*.key|All files (*.*)|*.*", Title = "Select the gs.key of this buggy"
        };
        if (dlg.ShowDialog() == true) VideoKeyPath = dlg.FileName;
    }

    /// <summary>Status text of the one-click PriveTro-Pro Video download.</summary>
    public string VideoDownloadStatus
    {
        get => _videoDownloadStatus;
        private set { if (_videoDownloadStatus != value) { _videoDownloadStatus = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Downloads the PriveTro-Pro Video Receiver archive into the app folder, extracts it
    /// and then resolves the receiver exe.
    /// </summary>
    [RelayCommand]
    private async Task DownloadVideoApp()
    {
        try
        {
            VideoDownloadStatus = "Downloading the PriveTro-Pro Video Receiver...";
            if (IsVideoRunning()) StopVideo(); // its files are locked while it runs

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string tmpZip = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "privetro-video.zip");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                byte[] data = await http.GetByteArrayAsync(VideoAppZipUrl);
                await File.WriteAllBytesAsync(tmpZip, data);
            }
            VideoDownloadStatus = "Installing...";
            await Task.Run(() => ZipFile.ExtractToDirectory(tmpZip, appDir, overwriteFiles: true));
            try { File.Delete(tmpZip); } catch { }

            VideoDownloadStatus = ResolveVideoExe() != null
                ? "Video app installed/updated. Ready."
                : "Downloaded, but no video exe found in the archive (check the zip layout).";
            PrefillVideoKeyFromExe();
        }
        catch (Exception ex)
        {
            LogService.LogError("Video app download failed", ex);
            VideoDownloadStatus = "Download failed (no internet? site unreachable?). See log.";
        }
    }

    /// <summary>
    /// Downloads the Zadig 2.9 exe to the temp folder (unless already there) and launches it so
    /// the user can install the driver. Falls back to opening the Zadig website if the
    /// download or launch fails.
    /// </summary>
    [RelayCommand]
    private async Task DownloadAndRunZadig()
    {
        var target = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zadig-2.9.exe");
        try
        {
            if (!File.Exists(target))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                byte[] data = await http.GetByteArrayAsync("https://zadig.akeo.ie/downloads/zadig-2.9.exe");
                await File.WriteAllBytesAsync(target, data);
            }
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogService.LogError("Zadig download/run failed, opening website instead", ex);
            try { Process.Start(new ProcessStartInfo("https://zadig.akeo.ie") { UseShellExecute = true }); }
            catch { }
        }
    }

    public bool BetaUpdatesEnabled
    {
        get => string.Equals(_config.UpdateChannel, "dev", StringComparison.OrdinalIgnoreCase);
        set
        {
            string newChannel = value ? "dev" : "stable";
            if (string.Equals(_config.UpdateChannel, newChannel, StringComparison.OrdinalIgnoreCase)) return;
            _config.UpdateChannel = newChannel;
            _configService.Save(); // takes effect at next app start
            OnPropertyChanged();
            LogService.LogInfo($"Update channel set to '{newChannel}' (applies at next start).");
        }
    }

    public string FfbModeLabel
    {
        get => _ffbModeLabel;
        private set { if (_ffbModeLabel != value) { _ffbModeLabel = value; OnPropertyChanged(); } }
    }
    // Which detected driving state currently (de)scales the FFB (for the Pedals-tab readout).
    public string FfbEffectLabel
    {
        get => _ffbEffectLabel;
        private set { if (_ffbEffectLabel != value) { _ffbEffectLabel = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Scale factor for the pedal effects from the detected driving state: Drift applies
    /// FfbDriftLighten, the wheelie states apply FfbWheelieUnload, any other state leaves 1.0.
    /// Returns 1.0 (and clears the label) when the matrix is off or the telemetry is stale.
    /// </summary>
    private double FfbEffectsFactor()
    {
        if (!_config.CurrentInputProfile.FfbMatrixEnabled)
        {
            FfbEffectLabel = "";
            return 1.0;
        }
        TelemetryFrame? f = _telemetry?.LastFrame;
        if (f == null || _telemetry == null || _telemetry.MillisecondsSinceLastFrame < 0
            || _telemetry.MillisecondsSinceLastFrame > RealFfbStaleMs)
        {
            FfbEffectLabel = "";
            return 1.0;
        }
        PriveTro.Pro.Core.Services.Telemetry.VehicleState state =
            PriveTro.Pro.Core.Services.Telemetry.VehicleStateDetector.Detect(f.AccelG, f.GyroDps, f.SpeedKmh);
        double factor = 1.0;
        switch (state)
        {
            case PriveTro.Pro.Core.Services.Telemetry.VehicleState.Drift:
                factor = Math.Clamp(_config.CurrentInputProfile.FfbDriftLighten, 0.0, 1.0);
                break;
            case PriveTro.Pro.Core.Services.Telemetry.VehicleState.Wheelie:
            case PriveTro.Pro.Core.Services.Telemetry.VehicleState.WheelieLifting: // one rule: the lift IS a wheelie moment
                factor = Math.Clamp(_config.CurrentInputProfile.FfbWheelieUnload, 0.0, 1.0);
                break;
        }
        FfbEffectLabel = PriveTro.Pro.Core.Services.Telemetry.VehicleStateDetector.Label(state);
        return factor;
    }

    public string FfbCalStatus
    {
        get => _ffbCalStatus;
        private set { if (_ffbCalStatus != value) { _ffbCalStatus = value; OnPropertyChanged(); } }
    }

    /// <summary>Signature of the servo calibration the FFB table was built for. The table is
    /// only valid against that servo calibration.</summary>
    private string FfbServoSignature() =>
        $"{_config.BuggyCalibration.SteeringCenter}/{_config.BuggyCalibration.SteeringMinLeft}/{_config.BuggyCalibration.SteeringMaxRight}";

    /// <summary>The stored FFB calibration table, or null when absent, too short, or when the
    /// servo was recalibrated since the table was built.</summary>
    private System.Collections.Generic.List<FfbCalPoint>? ValidFfbTable()
    {
        var t = _config.BuggyCalibration.FfbCalTable;
        if (t == null || t.Count < 2) return null;
        if (_config.BuggyCalibration.FfbCalServoSignature != FfbServoSignature()) return null;
        return t;
    }

    /// <summary>Angle at a PWM by linear interpolation over the measured steering table
    /// (PWM ascending; PWMs outside the table clamp to the nearest endpoint).</summary>
    private double FfbTableLookup(System.Collections.Generic.List<FfbCalPoint> t, int pwm)
    {
        if (pwm <= t[0].Pwm) return t[0].Angle;
        if (pwm >= t[t.Count - 1].Pwm) return t[t.Count - 1].Angle;
        for (int i = 1; i < t.Count; i++)
        {
            if (pwm <= t[i].Pwm)
            {
                int span = t[i].Pwm - t[i - 1].Pwm;
                double frac = span != 0 ? (double)(pwm - t[i - 1].Pwm) / span : 0.0;
                return t[i - 1].Angle + (t[i].Angle - t[i - 1].Angle) * frac;
            }
        }
        return t[t.Count - 1].Angle;
    }

    private bool CanCalibrateFfb() =>
        !_ffbCalibrating && !_isFfbTesting && IsTrueFeelUnlocked
        && _telemetry != null && _elrs.IsConnected;

    /// <summary>
    /// Records servo angle vs commanded PWM over the steering range (wheels in the air) and
    /// stores the table sorted by PWM, tagged with the current servo calibration.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCalibrateFfb))]
    private async Task CalibrateFfb()
    {
        if (_ffbCalibrating) return;
        var cal = _config.BuggyCalibration;
        int lo = System.Math.Min(cal.SteeringMinLeft, cal.SteeringMaxRight);
        int hi = System.Math.Max(cal.SteeringMinLeft, cal.SteeringMaxRight);
        if (hi - lo < 20)
        {
            FfbCalStatus = "Calibrate the servo first (min/center/max).";
            return;
        }
        if (_telemetry?.LastFrame == null)
        {
            FfbCalStatus = "No buggy telemetry.";
            return;
        }
        if (!_elrs.IsConnected)
        {
            FfbCalStatus = "Connect to the buggy first (the servo must move).";
            return;
        }
        _ffbCalibrating = true;
        CalibrateFfbCommand.NotifyCanExecuteChanged();
        FfbCalStatus = "FFB calibration: wheels IN THE AIR, do not touch the wheel...";
        var table = new System.Collections.Generic.List<FfbCalPoint>();
        try
        {
            // Center first, then sweep lo -> hi.
            _ffbCalOverridePwm = cal.SteeringCenter;
            await Task.Delay(500);
            const int steps = 40;
            for (int s = 0; s <= steps; s++)
            {
                int pwm = lo + (int)System.Math.Round((hi - lo) * (double)s / steps);
                _ffbCalOverridePwm = pwm;
                await Task.Delay(160);
                TelemetryFrame? frame = _telemetry?.LastFrame;
                // Only fresh telemetry counts.
                if (frame != null && _telemetry != null && _telemetry.MillisecondsSinceLastFrame >= 0
                    && _telemetry.MillisecondsSinceLastFrame < 500)
                {
                    table.Add(new FfbCalPoint() { Pwm = pwm, Angle = System.Math.Clamp(frame.Steer, -1.0, 1.0) });
                }
                FfbCalStatus = $"FFB calibration... {(int)(100.0 * (s + 1) / (steps + 1))}%";
            }
            _ffbCalOverridePwm = cal.SteeringCenter;
            await Task.Delay(300);

            if (table.Count < 4)
            {
                FfbCalStatus = "Failed: not enough points (telemetry?).";
                return;
            }
            double minAngle = table[0].Angle, maxAngle = table[0].Angle;
            foreach (var p in table)
            {
                if (p.Angle < minAngle) minAngle = p.Angle;
                if (p.Angle > maxAngle) maxAngle = p.Angle;
            }
            if (maxAngle - minAngle < 0.1)
            {
                FfbCalStatus = "Failed: wheels did not move (check link + power).";
                return;
            }
            table.Sort((a, b) => a.Pwm.CompareTo(b.Pwm));
            cal.FfbCalTable = table;
            cal.FfbCalServoSignature = FfbServoSignature();
            _configService.Save();
            FfbCalStatus = $"FFB calibration OK ({table.Count} points).";
        }
        catch (Exception ex)
        {
            LogService.LogError("FFB calibration failed", ex);
            FfbCalStatus = "Calibration error (see log).";
        }
        finally
        {
            _ffbCalOverridePwm = null;
            _ffbCalibrating = false;
            CalibrateFfbCommand.NotifyCanExecuteChanged();
        }
    }

    public bool ElrsDirectUsbMode
    {
        get => _config.ElrsDirectUsbMode;
        set
        {
            if (_config.ElrsDirectUsbMode == value) return;
            _config.ElrsDirectUsbMode = value;
            _elrs.SetDirectUsbMode(value);
            ApplyElrsBaud();
            _configService.Save();
            OnPropertyChanged();
            UpdateConnectionState(false, "DISCONNECTED");
        }
    }

    /// <summary>Baud rates offered for the ELRS serial link.</summary>
    public int[] ElrsBaudRateOptions { get; } = { 115200, 400000, 921600, 1870000, 3750000, 5250000 };

    // The baud only applies in direct USB mode; 0 is sent otherwise.
    private void ApplyElrsBaud()
    {
        _elrs.SetBaud(_config.ElrsDirectUsbMode ? _config.ElrsBaudRate : 0);
    }

    public int ElrsBaudRate
    {
        get => _config.ElrsBaudRate;
        set
        {
            if (_config.ElrsBaudRate == value) return;
            _config.ElrsBaudRate = value;
            ApplyElrsBaud();
            _configService.Save();
            OnPropertyChanged();
        }
    }

    // Inversion of the Moza force-feedback sign.
    public bool MozaFfbInvert
    {
        get => _config.MozaFfbInvert;
        set
        {
            if (_config.MozaFfbInvert == value) return;
            _config.MozaFfbInvert = value;
            _input.SetMozaFfbInvert(value);
            _configService.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Sequence described in the confirm dialog: 1s recenter -> 1s pull LEFT ->
    /// 1s no force -> 1s pull RIGHT -> 1s recenter. The confirm popup warns the user
    /// that the wheel moves on its own.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestFfb))]
    private async Task TestFfbAsync()
    {
        string guid = _config.CurrentInputProfile.SteeringAxis.DeviceGuid;
        if (string.IsNullOrEmpty(guid)) return;

        const string confirmMessage =
            "The wheel is about to move on its own. Hold it loosely or let it free. " +
            "If your FFB strength slider is high, the motion may be sudden.\n\n" +
            "Sequence (5 seconds total):\n" +
            "  1. Recenter the wheel (1s)\n" +
            "  2. Pull LEFT (1s)\n" +
            "  3. Silence (1s)\n" +
            "  4. Pull RIGHT (1s)\n" +
            "  5. Recenter the wheel (1s)\n\n" +
            "If step 2 actually pulls to the right (and step 4 to the left), tick the " +
            "\"Invert FFB\" checkbox and run the test again.\n\n" +
            "Continue?";

        LogService.LogInfo("FFB test: showing confirm dialog");
        System.Windows.MessageBoxResult confirm = System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var owner = System.Windows.Application.Current.MainWindow;
            LogService.LogInfo($"FFB test: dispatcher invoked, owner={(owner != null ? "set" : "null")}");
            return owner is null
                ? System.Windows.MessageBox.Show(confirmMessage, "FFB test", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning)
                : System.Windows.MessageBox.Show(owner, confirmMessage, "FFB test", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
        });
        LogService.LogInfo($"FFB test: dialog returned {confirm}");
        if (confirm != System.Windows.MessageBoxResult.OK) return;

        _isFfbTesting = true;
        TestFfbCommand.NotifyCanExecuteChanged();

        try
        {
            // Push strength for the pull phases: half the spring strength, 0.5 when it is off.
            double centeringStrength = SteeringSpringStrength;
            double centeringNormalized = centeringStrength <= 0.001 ? 0.5 : System.Math.Clamp(centeringStrength / 2.0, 0.0, 1.0);

            // Phase 1: 1s recentering
            await RunFfbTestPhaseAsync(guid, useWheelPosition: true, fixedDirection: 0, strength: 1.0, durationMs: 1000);

            // Phase 2: 1s LEFT
            await RunFfbTestPhaseAsync(guid, useWheelPosition: false, fixedDirection: +1, strength: centeringNormalized, durationMs: 1000);

            // Phase 3: 1s NO FORCE (clear the slot)
            _input.ApplySteeringCenteringForce(guid, 0, 0);
            await Task.Delay(1000);

            // Phase 4: 1s RIGHT
            await RunFfbTestPhaseAsync(guid, useWheelPosition: false, fixedDirection: -1, strength: centeringNormalized, durationMs: 1000);

            // Phase 5: 1s recentering (symmetric to phase 1)
            await RunFfbTestPhaseAsync(guid, useWheelPosition: true, fixedDirection: 0, strength: 1.0, durationMs: 1000);

            // Cleanup: clear the slot to leave it in a neutral state.
            _input.ApplySteeringCenteringForce(guid, 0, 0);
        }
        catch (Exception ex)
        {
            LogService.LogError("FFB test sequence failed", ex);
        }
        finally
        {
            _isFfbTesting = false;
            TestFfbCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanTestFfb() => !_isFfbTesting && !string.IsNullOrEmpty(_config.CurrentInputProfile.SteeringAxis.DeviceGuid);

    /// <summary>
    /// Applies direction * strength for `durationMs` ms, refreshing it every 20ms (≈50Hz).
    /// With useWheelPosition the direction follows the steering input (mapped from [0,1]
    /// to [-1,1]); otherwise the fixed direction is used.
    /// </summary>
    private async Task RunFfbTestPhaseAsync(string guid, bool useWheelPosition, int fixedDirection, double strength, int durationMs)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(durationMs);
        while (DateTime.UtcNow < end)
        {
            double direction = useWheelPosition
                ? ((System.Math.Clamp(_inputReading.SteeringInput, 0.0, 1.0) - 0.5) * 2.0)
                : fixedDirection;
            _input.ApplySteeringCenteringForce(guid, direction, strength);
            await Task.Delay(20);
        }
    }

    public string SteeringPwmPercentText => $"{SteeringPwm} ({ToElrsPercent(SteeringPwm):F0}%)";

    public string ThrottlePwmPercentText => $"{ThrottlePwm} ({ToElrsPercent(ThrottlePwm):F0}%)";

    public bool UseImperialUnits
    {
        get => _useImperialUnits;
        set
        {
            if (_useImperialUnits != value)
            {
                _useImperialUnits = value;
                _config.UseImperialUnits = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SpeedDisplayText));
                _configService.Save();
            }
        }
    }

    public string EditableProfileName
    {
        get => _config.CurrentBuggyProfile.Name;
        set
        {
            var newVal = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(newVal))
                newVal = $"Buggy {_config.CurrentProfileIndex + 1}";
            if (_config.CurrentBuggyProfile.Name == newVal) return;
            _config.CurrentBuggyProfile.Name = newVal;
            _configService.Save();
            CurrentBuggyProfileName = newVal;
            OnPropertyChanged();
            RefreshBuggyProfiles();
        }
    }

    /// <summary>
    /// Max power percentage of the current input profile. The setter applies the
    /// value like the +/- buttons: clamped, capped at 20% in the Demo, and saved.
    /// </summary>
    public int MaxPowerValue
    {
        get => _config.CurrentInputProfile.MaxPowerPercentage;
        set => ApplyPower(value, fromPreset: false);
    }

    public bool CanAddProfile => _config.BuggyProfiles.Count < MaxProfiles;

    public bool CanRemoveProfile => _config.BuggyProfiles.Count > 1;

    public string SelectedComPort
    {
        get => _selectedComPort;
        set
        {
            if (_selectedComPort != value)
            {
                _selectedComPort = value;
                OnPropertyChanged();
                if (!string.IsNullOrEmpty(value))
                {
                    _config.ComPort = value;
                    _configService.Save();
                }
            }
        }
    }

    /// <summary>
    /// Localization service, exposed for the XAML bindings of the labels.
    /// </summary>
    public PriveTro.Pro.UI.Services.LocalizationService LocalizationService => _localizationService;

    /// <summary>
    /// Switches UI culture & persists the choice.
    /// </summary>
    [RelayCommand]
    private void ChangeLanguage(System.Globalization.CultureInfo culture)
    {
        if (_config.Language != culture.Name)
        {
            _localizationService.SetCulture(culture);
            SelectedLanguage = culture;
            _config.Language = culture.Name;
            _configService.Save();
            OnPropertyChanged(nameof(LocalizationService));
        }
    }

    /// <summary>
    /// Same as ChangeLanguage, taking a culture code (e.g. 'fr' / 'en').
    /// Converts to a CultureInfo and re-dispatches.
    /// </summary>
    [RelayCommand]
    private void ChangeLanguageByCode(string cultureCode)
    {
        var culture = new System.Globalization.CultureInfo(cultureCode);
        ChangeLanguage(culture);
    }

    [RelayCommand]
    private void ToggleSpeedUnits()
    {
        UseImperialUnits = !UseImperialUnits;
    }

    /// <summary>Display string for the overlay; supports km/h and mph (VirtualSpeed is always km/h).</summary>
    public string SpeedDisplayText
    {
        get
        {
            if (UseImperialUnits)
            {
                double mph = VirtualSpeed * 0.621371;
                return $"{mph:F0} MPH";
            }
            return $"{VirtualSpeed:F0} KM/H";
        }
    }

    /// <summary>Status text of the SimHub UDP broadcast.</summary>
    public string SimHubStatusText => $"UDP Broadcasting on {_config.SimHubIp}:{_config.SimHubUdpPort}";

    public string SimHubSourceText
    {
        get => _simHubSourceText;
        private set { if (_simHubSourceText != value) { _simHubSourceText = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// True if the gear-based power limit of the current input profile is enabled.
    /// </summary>
    public bool GearPowerLimitEnabled
    {
        get => _config.CurrentInputProfile.GearPowerLimitEnabled;
        set
        {
            if (_config.CurrentInputProfile.GearPowerLimitEnabled == value) return;
            _config.CurrentInputProfile.GearPowerLimitEnabled = value;
            OnPropertyChanged();
            _configService.Save();
        }
    }

    /// <summary>
    /// True if the virtual gearbox (shifted from button bindings) is enabled for the current input profile.
    /// </summary>
    public bool VirtualGearboxEnabled
    {
        get => _config.CurrentInputProfile.VirtualGearboxEnabled;
        set
        {
            if (_config.CurrentInputProfile.VirtualGearboxEnabled != value)
            {
                _config.CurrentInputProfile.VirtualGearboxEnabled = value;
                OnPropertyChanged();
                _configService.Save();
            }
        }
    }

    public string ShiftUpBindingText => FormatButtonBinding(_config.ShiftUpButton, "Rapport +");

    public string ShiftDownBindingText => FormatButtonBinding(_config.ShiftDownButton, "Rapport -");

    private static string FormatButtonBinding(ButtonConfig cfg, string label)
    {
        if (cfg == null || !cfg.IsValid()) return label + ": non assigné";
        return $"{label}: bouton {cfg.ButtonIndex}";
    }

    /// <summary>
    /// Scans all connected devices and returns true the first time one of them reports a
    /// pressed button. Used to capture the virtual gearbox's shift buttons.
    /// </summary>
    private bool TryFindPressedButton(out string deviceGuid, out int buttonIndex)
    {
        deviceGuid  = string.Empty;
        buttonIndex = -1;
        var devices = _input.GetAvailableDevices();
        foreach (var dev in devices)
        {
            _input.InitializeDevice(dev.Guid);
            for (int btn = 0; btn < 64; btn++)
            {
                if (_input.IsButtonPressed(dev.Guid, btn))
                {
                    deviceGuid  = dev.Guid;
                    buttonIndex = btn;
                    return true;
                }
            }
        }
        return false;
    }
    private void CancelShiftButtonCapture()
    {
        if (_shiftButtonCaptureCts == null) return;
        try { _shiftButtonCaptureCts.Cancel(); }
        catch { }
        finally
        {
            _shiftButtonCaptureCts.Dispose();
            _shiftButtonCaptureCts = null;
        }
    }

    private async Task CaptureShiftButtonInternalAsync(bool isShiftUp)
    {
        if (IsConnected)
        {
            System.Windows.MessageBox.Show(
                "Déconnecte ELRS avant d'assigner les boutons de rapports.",
                "Sécurité",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        CancelShiftButtonCapture();
        _shiftButtonCaptureCts = new CancellationTokenSource();
        var token = _shiftButtonCaptureCts.Token;

        IsCapturingShiftButton = true;
        ShiftCaptureStatus = "Capture " + (isShiftUp ? "Rapport +" : "Rapport -") + ": appuie sur un bouton...";

        bool hasSeenNeutralState = false;
        DateTime timeoutAt = DateTime.UtcNow.AddSeconds(12);

        try
        {
            while (!token.IsCancellationRequested)
            {
                bool pressed = TryFindPressedButton(out var guid, out var buttonIndex);

                if (!hasSeenNeutralState)
                {
                    if (!pressed) hasSeenNeutralState = true;
                    await Task.Delay(25, token);
                    continue;
                }

                if (pressed)
                {
                    if (isShiftUp)
                    {
                        _config.CurrentInputProfile.ShiftUpButton.DeviceGuid = guid;
                        _config.CurrentInputProfile.ShiftUpButton.ButtonIndex = buttonIndex;
                        OnPropertyChanged(nameof(ShiftUpBindingText));
                    }
                    else
                    {
                        _config.CurrentInputProfile.ShiftDownButton.DeviceGuid = guid;
                        _config.CurrentInputProfile.ShiftDownButton.ButtonIndex = buttonIndex;
                        OnPropertyChanged(nameof(ShiftDownBindingText));
                    }

                    _input.InitializeDevice(guid);
                    _configService.Save();

                    ShiftCaptureStatus = $"Assigné {(isShiftUp ? "Rapport +" : "Rapport -")} sur bouton {buttonIndex}.";
                    break;
                }

                if (DateTime.UtcNow >= timeoutAt)
                {
                    ShiftCaptureStatus = "Capture annulée (timeout).";
                    break;
                }

                await Task.Delay(25, token);
            }
        }
        catch (OperationCanceledException)
        {
            ShiftCaptureStatus = "Capture annulée.";
        }
        finally
        {
            // A cancelled capture was stopped by a newer capture or by shutdown, which own the
            // flag and the token source from then on.
            if (!token.IsCancellationRequested)
            {
                IsCapturingShiftButton = false;
                CancelShiftButtonCapture();
            }
        }
    }

    [RelayCommand]
    private async Task CaptureShiftUpButton()   => await CaptureShiftButtonInternalAsync(isShiftUp: true);

    [RelayCommand]
    private async Task CaptureShiftDownButton() => await CaptureShiftButtonInternalAsync(isShiftUp: false);

    // ======================== ARMEMENT — UI ========================

    /// <summary>Display string: "Device xxxxxxxx… - Button N" or "Not configured".</summary>
    public string ArmingButtonLabel
    {
        get
        {
            var cfg = _config.CurrentInputProfile.ArmingButton;
            if (!cfg.IsValid()) return "Not configured";
            // GUIDs are long: we only show the first 8 chars for readability.
            return $"Device {cfg.DeviceGuid.Substring(0, Math.Min(8, cfg.DeviceGuid.Length))}… - Button {cfg.ButtonIndex}";
        }
    }

    /// <summary>Label of the CAPTURE button — changes while a capture is in progress.</summary>
    public string ArmingButtonCaptureLabel => IsCapturingArmingButton
        ? $"Press button… ({ArmingButtonCaptureRemaining}s)"
        : "Configure";
}
