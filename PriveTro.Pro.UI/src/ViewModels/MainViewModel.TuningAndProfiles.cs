using System.Windows;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.UI.ViewModels;

/// <summary>
/// Class MainViewModel.
/// </summary>
public partial class MainViewModel : ObservableObject
{
public AppConfig Config => _config;

    public double SteeringExpo
    {
        get => _config.CurrentInputProfile.SteeringAxis.Expo;
        set
        {
            // Expo is stored unclamped and compared exactly, so any different value, however
            // small, triggers a save.
            if (_config.CurrentInputProfile.SteeringAxis.Expo != value)
            {
                _config.CurrentInputProfile.SteeringAxis.Expo = value;
                OnPropertyChanged(nameof(SteeringExpo));
                _configService.Save();
            }
        }
    }

    public double SteeringTrim
    {
        get => _config.CurrentInputProfile.SteeringAxis.Trim;
        set
        {
            // Trim is held to ±0.25 of the axis range; e.g. a request of 0.4 is stored as 0.25.
            double clamped = Math.Clamp(value, -0.25, 0.25);
            // Changes of 0.001 or less are dropped, so slider jitter does not rewrite the config
            // file on every tick.
            if (Math.Abs(_config.CurrentInputProfile.SteeringAxis.Trim - clamped) > 0.001)
            {
                _config.CurrentInputProfile.SteeringAxis.Trim = clamped;
                OnPropertyChanged(nameof(SteeringTrim));
                _configService.Save();
            }
        }
    }

    public double ThrottleTrim
    {
        get => _config.CurrentInputProfile.ThrottleAxis.Trim;
        set
        {
            double clamped = Math.Clamp(value, -0.25, 0.25);
            if (Math.Abs(_config.CurrentInputProfile.ThrottleAxis.Trim - clamped) > 0.001)
            {
                _config.CurrentInputProfile.ThrottleAxis.Trim = clamped;
                OnPropertyChanged(nameof(ThrottleTrim));
                _configService.Save();
            }
        }
    }

    public double ThrottleExpo
    {
        get => _config.CurrentInputProfile.ThrottleAxis.Expo;
        set
        {
            if (_config.CurrentInputProfile.ThrottleAxis.Expo != value)
            {
                _config.CurrentInputProfile.ThrottleAxis.Expo = value;
                OnPropertyChanged(nameof(ThrottleExpo));
                _configService.Save();
            }
        }
    }

    public double BrakeExpo
    {
        get => _config.CurrentInputProfile.BrakeAxis.Expo;
        set
        {
            if (_config.CurrentInputProfile.BrakeAxis.Expo != value)
            {
                _config.CurrentInputProfile.BrakeAxis.Expo = value;
                OnPropertyChanged(nameof(BrakeExpo));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Enables Real FFB for the current profile.
    /// </summary>
    public bool RealFfbEnabled
    {
        get => _config.CurrentInputProfile.RealFfbEnabled;
        set
        {
            if (_config.CurrentInputProfile.RealFfbEnabled != value)
            {
                _config.CurrentInputProfile.RealFfbEnabled = value;
                OnPropertyChanged(nameof(RealFfbEnabled));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Global intensity (0..3) of the Real FFB.
    /// </summary>
    public double RealFfbGain
    {
        get => _config.CurrentInputProfile.RealFfbGain;
        set
        {
            // Gain is held to 0..3; e.g. 3.5 is stored as 3 and -1 as 0.
            double clamped = Math.Clamp(value, 0, 3);
            if (Math.Abs(_config.CurrentInputProfile.RealFfbGain - clamped) > 0.001)
            {
                _config.CurrentInputProfile.RealFfbGain = clamped;
                OnPropertyChanged(nameof(RealFfbGain));
                _configService.Save();
            }
        }
    }

    public bool FfbMatrixEnabled
    {
        get => _config.CurrentInputProfile.FfbMatrixEnabled;
        set
        {
            if (_config.CurrentInputProfile.FfbMatrixEnabled != value)
            {
                _config.CurrentInputProfile.FfbMatrixEnabled = value;
                OnPropertyChanged(nameof(FfbMatrixEnabled));
                _configService.Save();
            }
        }
    }

    public double ThrottleDeadZone
    {
        get => _config.CurrentInputProfile.ThrottleAxis.DeadZone;
        set
        {
            // Dead zone is stored as given, with no clamp; any exact difference saves.
            if (_config.CurrentInputProfile.ThrottleAxis.DeadZone != value)
            {
                _config.CurrentInputProfile.ThrottleAxis.DeadZone = value;
                OnPropertyChanged(nameof(ThrottleDeadZone));
                _configService.Save();
            }
        }
    }

    public double BrakeDeadZone
    {
        get => _config.CurrentInputProfile.BrakeAxis.DeadZone;
        set
        {
            if (_config.CurrentInputProfile.BrakeAxis.DeadZone != value)
            {
                _config.CurrentInputProfile.BrakeAxis.DeadZone = value;
                OnPropertyChanged(nameof(BrakeDeadZone));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Strength of the artificial spring-back force of the simulated steering wheel.
    /// </summary>
    public double SteeringSpringStrength
    {
        get => _config.CurrentInputProfile.SteeringSpringStrength;
        set
        {
            // Spring strength is held to 0..2.
            var clamped = Math.Clamp(value, 0.0, MaxSteeringSpringStrength);
            if (Math.Abs(_config.CurrentInputProfile.SteeringSpringStrength - clamped) > 0.001)
            {
                _config.CurrentInputProfile.SteeringSpringStrength = clamped;
                OnPropertyChanged(nameof(SteeringSpringStrength));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// How strongly the spring-back force scales with the speed of the input.
    /// </summary>
    public double SteeringSpringSpeedFactor
    {
        get => _config.CurrentInputProfile.SteeringSpringSpeedFactor;
        set
        {
            // Speed factor is held to 0..3.
            var clamped = Math.Clamp(value, 0.0, MaxSteeringSpringSpeedFactor);
            if (Math.Abs(_config.CurrentInputProfile.SteeringSpringSpeedFactor - clamped) > 0.001)
            {
                _config.CurrentInputProfile.SteeringSpringSpeedFactor = clamped;
                OnPropertyChanged(nameof(SteeringSpringSpeedFactor));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Strength of the stop/limit force applied when the steering wheel reaches lock (at maximum steering input).
    /// </summary>
    public double FfbEndStopStrength
    {
        get => _config.CurrentInputProfile.FfbEndStopStrength;
        set
        {
            // End-stop strength is held to 0..1.
            var clamped = Math.Clamp(value, 0.0, 1.0);
            if (Math.Abs(_config.CurrentInputProfile.FfbEndStopStrength - clamped) > 0.001)
            {
                _config.CurrentInputProfile.FfbEndStopStrength = clamped;
                OnPropertyChanged(nameof(FfbEndStopStrength));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Total steering wheel rotation in degrees from full left to full right (e.g. 900 = 450 per side).
    /// </summary>
    public double SteeringAngleDegrees
    {
        get => _config.CurrentInputProfile.SteeringAngleDegrees;
        set
        {
            // Range is held to 180..900 degrees, and changes of 0.5 degree or less are ignored, so
            // a 900 setting means 450 degrees to each side.
            var clamped = Math.Clamp(value, 180.0, 900.0);
            if (Math.Abs(_config.CurrentInputProfile.SteeringAngleDegrees - clamped) > 0.5)
            {
                _config.CurrentInputProfile.SteeringAngleDegrees = clamped;
                OnPropertyChanged(nameof(SteeringAngleDegrees));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// Torque boost factor multiplied with the throttle setting (50% to 600%).
    /// </summary>
    public double SimulatedPowerFactor
    {
        get => _config.CurrentInputProfile.SimulatedPowerFactor;
        set
        {
            // Factor is held to 0.5..6.0, i.e. 50% to 600%; e.g. 7 is stored as 6.0.
            var clamped = Math.Clamp(value, 0.5, 6.0);
            if (Math.Abs(_config.CurrentInputProfile.SimulatedPowerFactor - clamped) > 0.001)
            {
                _config.CurrentInputProfile.SimulatedPowerFactor = clamped;
                OnPropertyChanged(nameof(SimulatedPowerFactor));
                _configService.Save();
            }
        }
    }

    /// <summary>
    /// If true, the physical steering axis is routed to the virtual throttle,
    /// and the physical throttle/brake pedal to the virtual steering.
    /// </summary>
    public bool SwapSteeringThrottle
    {
        // The swap flag lives in the global buggy calibration, not in the input profile, so it is
        // shared rather than per profile.
        get => _config.BuggyCalibration.SwapSteeringThrottle;
        set
        {
            if (_config.BuggyCalibration.SwapSteeringThrottle != value)
            {
                _config.BuggyCalibration.SwapSteeringThrottle = value;
                // Here the save runs before the change notification, unlike the profile-bound
                // setters above; either order leaves the stored value the same.
                _configService.Save();
                OnPropertyChanged(nameof(SwapSteeringThrottle));
            }
        }
    }

    /// <summary>
    /// If true, skip the "Before connecting" ELRS guide shown when starting a session.
    /// </summary>
    public bool SkipElrsConnectGuide
    {
        get => _config.SkipElrsConnectGuide;
        set
        {
            if (_config.SkipElrsConnectGuide != value)
            {
                _config.SkipElrsConnectGuide = value;
                _configService.Save();
                OnPropertyChanged(nameof(SkipElrsConnectGuide));
            }
        }
    }

    /// <summary>
    /// If true, the virtual steering is limited to half of its range in reverse.
    /// </summary>
    public bool ReverseMinHalf
    {
        get => _config.ReverseMinHalf;
        set
        {
            if (_config.ReverseMinHalf != value)
            {
                _config.ReverseMinHalf = value;
                _configService.Save();
                OnPropertyChanged(nameof(ReverseMinHalf));
            }
        }
    }

    /// <summary>
    /// Captures the arming button: waits for any button on any connected
    /// controller to be pressed and records it as the arming button, replacing
    /// any previous mapping. Running the command again while waiting cancels the
    /// capture.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task CaptureArmingButton()
    {
        if (IsCapturingArmingButton)
        {
            // A second click while capturing only cancels; the finally block then clears the
            // capture state.
            _armingButtonCaptureCts?.Cancel();
            return;
        }

        // Cancel any previous capture that may still be pending, so a new click
        // never runs a second capture on top of the first.
        _armingButtonCaptureCts?.Cancel();
        // A fresh token source per capture, so cancelling an old capture cannot stop this one.
        _armingButtonCaptureCts = new System.Threading.CancellationTokenSource();

        var token = _armingButtonCaptureCts.Token;
        IsCapturingArmingButton = true;
        // The capture window lasts 5 seconds; the remaining time is shown as a countdown.
        ArmingButtonCaptureRemaining = 5;

        // A press already in progress at the moment Configure is clicked must not
        // be taken as the new arming button: everything must first be seen
        // released before any new press counts.
        var hasSeenNeutralState = false;

        // The deadline is taken from the UTC clock so a local clock change during the 5 seconds
        // cannot stretch or cut the window.
        var timeoutAt = DateTime.UtcNow.AddSeconds(5);

        // Set true if the 5-second window ran out without ever seeing every
        // button released - a button held or stuck on. The user is then told to
        // release everything and try again.
        bool stuckButton = false;

        try
        {
            while (!token.IsCancellationRequested)
            {
                var pressed = TryFindPressedButton(out var deviceGuid, out var buttonIndex);

                // Refresh the countdown shown beside the "Press any button…" prompt.
                var remaining = Math.Max(0, (int)Math.Ceiling((timeoutAt - DateTime.UtcNow).TotalSeconds));
                if (remaining != ArmingButtonCaptureRemaining)
                {
                    ArmingButtonCaptureRemaining = remaining;
                }

                // The deadline is checked after polling but before the press is used, so a press
                // seen exactly at timeout is ignored.
                if (DateTime.UtcNow >= timeoutAt)
                {
                    // Gave up waiting; if nothing was ever seen released, a button
                    // was held or stuck the whole time.
                    stuckButton = !hasSeenNeutralState;
                    return;
                }

                if (!hasSeenNeutralState)
                {
                    // Keep waiting until everything is released - then the NEXT press
                    // seen is the one the user actually wants.
                    if (!pressed)
                    {
                        hasSeenNeutralState = true;
                    }

                    // Polling every 25 ms; the token makes Task.Delay throw
                    // OperationCanceledException as soon as a cancel arrives.
                    await Task.Delay(25, token);
                    continue;
                }

                if (!pressed)
                {
                    await Task.Delay(25, token);
                    continue;
                }

                // TryFindPressedButton returned true, so deviceGuid is treated as set; the ! only
                // silences the null warning.
                _config.CurrentInputProfile.ArmingButton.DeviceGuid = deviceGuid!;
                _config.CurrentInputProfile.ArmingButton.ButtonIndex = buttonIndex;

                // The arming button may live on a controller that has not been
                // acquired yet: make sure that device is initialized now.
                _input.InitializeDevice(deviceGuid!);

                _configService.Save();

                OnPropertyChanged(nameof(ArmingButtonLabel));
                LogService.LogInfo($"Arming button mapped: device {deviceGuid}, button {buttonIndex}.");
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // User pressed the capture button again: just stop silently.
        }
        finally
        {
            // Runs on success, timeout, or cancel, so the prompt and countdown are always cleared.
            IsCapturingArmingButton = false;
            ArmingButtonCaptureRemaining = 0;
        }

        // The warning is shown only after the finally block has reset the capture state, so the UI
        // is no longer in capture mode behind the dialog.
        if (stuckButton)
        {
            // A button stayed pressed for the whole capture window, so no new
            // press could be told apart from it.
            MessageBox.Show(
                "A button (or another control) is already pressed, so the app cannot tell which one you want to use.\n\n" +
                "Release everything on your wheel and controllers, make sure nothing is held or stuck on, then click Configure again and press ONLY the arming button.",
                "Arming button - release everything first",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears the arming button mapping.
    /// </summary>
    [RelayCommand]
    private void ClearArmingButton()
    {
        // An empty GUID with button index -1 is the "unmapped" state.
        _config.CurrentInputProfile.ArmingButton.DeviceGuid = string.Empty;
        _config.CurrentInputProfile.ArmingButton.ButtonIndex = -1;
        _configService.Save();
        OnPropertyChanged(nameof(ArmingButtonLabel));
        LogService.LogInfo("Arming button mapping cleared.");
    }

[RelayCommand]
    private void SetPowerLevel(string powerPercentage)
    {
        // Non-numeric preset text is ignored silently.
        if (int.TryParse(powerPercentage, out int pwr))
        {
            ApplyPower(pwr, fromPreset: true);
        }
    }

    [RelayCommand]
    private void AdjustPower(string delta)
    {
        if (int.TryParse(delta, out int d))
        {
            // The delta is applied to the stored value; ApplyPower clamps the sum, e.g. 95 + 10
            // becomes 100.
            ApplyPower(_config.CurrentInputProfile.MaxPowerPercentage + d, fromPreset: false);
        }
    }

    /// <summary>
    /// Applies a power percentage, clamped to 0-100. The Demo is capped at 20% in
    /// total. A direct preset pick above that is refused with a message, while the
    /// +/- nudge buttons saturate at 20% instead, since the closest allowed value
    /// is the expected result of clicking "+".
    /// <paramref name="fromPreset"/> distinguishes how the request arrived: true for a
    /// preset button, false for +/-.
    /// </summary>
    private void ApplyPower(int requested, bool fromPreset)
    {
        // The clamp runs before the demo check, so e.g. 150 becomes 100 and is then refused or
        // capped at 20.
        int clamped = Math.Clamp(requested, 0, 100);
        if (!IsPro && clamped > 20)
        {
            if (fromPreset)
            {
                MessageBox.Show(_localizationService["DemoPowerLimitedMessage"], _localizationService["DemoLimitationTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                // A refused preset leaves the stored power and CurrentPowerMode unchanged.
                return;
            }

            clamped = 20;
        }

        if (_config.CurrentInputProfile.MaxPowerPercentage != clamped)
        {
            _config.CurrentInputProfile.MaxPowerPercentage = clamped;
            _configService.Save();
        }

        // The label is refreshed even when the value did not change, so a capped nudge still shows
        // 20%.
        CurrentPowerMode = $"{clamped}%";
        OnPropertyChanged(nameof(MaxPowerValue));
    }

    [RelayCommand]
    private void SelectProfileByIndex(int index)
    {
        // Out-of-range indices are ignored before any dialog is shown.
        if (index < 0 || index >= _config.BuggyProfiles.Count) return;

        // Profiles cannot switch during a live connection, so mappings and limits never change
        // mid-drive.
        if (IsConnected)
        {
            MessageBox.Show(_localizationService["CannotChangeProfileWhileConnected"], "Safety - Profile Change Forbidden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var targetProfileName = _config.BuggyProfiles[index].Name;

        if (MessageBox.Show(
            _localizationService["ConfirmProfileSelection", targetProfileName],
            _localizationService["Confirmation"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The index is saved before the UI is refreshed, so every getter below reads the newly
        // selected profile.
        _config.CurrentProfileIndex = index;
        _configService.Save();

        CurrentBuggyProfileName = _config.CurrentBuggyProfile.Name;
        CurrentPowerMode = $"{_config.CurrentInputProfile.MaxPowerPercentage}%";

        // Refresh ui properties
        OnPropertyChanged(nameof(MaxPowerValue));
        OnPropertyChanged(nameof(EditableProfileName));
        OnPropertyChanged(nameof(ProfileNotes));
        OnPropertyChanged(nameof(SteeringExpo));
        OnPropertyChanged(nameof(SteeringTrim));
        OnPropertyChanged(nameof(ThrottleTrim));
        OnPropertyChanged(nameof(SetupConfigIncomplete));
        OnPropertyChanged(nameof(ThrottleExpo));
        OnPropertyChanged(nameof(BrakeExpo));
        OnPropertyChanged(nameof(ThrottleDeadZone));
        OnPropertyChanged(nameof(BrakeDeadZone));
        OnPropertyChanged(nameof(SteeringSpringStrength));
        OnPropertyChanged(nameof(SteeringSpringSpeedFactor));
        OnPropertyChanged(nameof(FfbEndStopStrength));
        OnPropertyChanged(nameof(SteeringAngleDegrees));
        OnPropertyChanged(nameof(SimulatedPowerFactor));
        OnPropertyChanged(nameof(VirtualGearboxEnabled));
        OnPropertyChanged(nameof(ShiftUpBindingText));
        OnPropertyChanged(nameof(ShiftDownBindingText));
        OnPropertyChanged(nameof(SwapSteeringThrottle));
        OnPropertyChanged(nameof(RealFfbEnabled));
        OnPropertyChanged(nameof(RealFfbGain));
        OnPropertyChanged(nameof(FfbMatrixEnabled));
        OnPropertyChanged(nameof(GearPowerLimitEnabled));
        OnPropertyChanged(nameof(IsBuggyCalibrated));
        OnPropertyChanged(nameof(ArmingButtonLabel));

        // Devices are re-initialised because the new profile may map axes to other controllers.
        InitializeDevices();
        RefreshBuggyProfiles();
    }

    [RelayCommand]
    private void SelectBuggyProfile(string? profileName)
    {
        // Matching is by name, so with duplicate names only the first profile matching the name is
        // chosen.
        int index = _config.BuggyProfiles.FindIndex(p => p.Name == profileName);
        if (index >= 0)
        {
            SelectProfileByIndex(index);
        }
    }

    /// <summary>
    /// Whether the Reset button may act right now: not while connected.
    /// Checked through the relay command's CanExecute, so the bound button is
    /// disabled automatically.
    /// </summary>
    private bool CanResetProfile() => !IsConnected;

    /// <summary>
    /// Resets the current profile: confirms first, then asks separately whether
    /// the input axis mapping should be reset too, so a reset does not silently
    /// throw away the axis wiring.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResetProfile))]
    private void ResetCurrentProfile()
    {
        // Two dialogs: declining the first aborts everything, while declining the second still
        // resets calibration and power.
        if (MessageBox.Show(
            _localizationService["ConfirmProfileReset", _config.CurrentBuggyProfile.Name],
            _localizationService["ResetProfile"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var resetAxes = MessageBox.Show(
            _localizationService["ResetInputAxesQuestion"],
            _localizationService["ResetInputAxesTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;

        var input = _config.CurrentInputProfile;
        var buggy = _config.CurrentBuggyProfile;

        if (resetAxes)
        {
            input.SteeringAxis = new AxisConfig();
            input.ThrottleAxis = new AxisConfig();
            input.BrakeAxis = new AxisConfig();
            // 6 auxiliary axis slots, named Aux 1 to Aux 6.
            input.AuxiliaryAxes = Enumerable.Range(0, 6).Select(j => new AxisConfig { Name = $"Aux {j + 1}" }).ToArray();
            input.ShiftUpButton = new ButtonConfig();
            input.ShiftDownButton = new ButtonConfig();

            input.SteeringDevice = null;
            input.ThrottleDevice = null;
            input.BrakeDevice = null;

            // Reset the buggy profile's own axis copies too, so no stale device
            // references stay behind in the stored config.
            buggy.SteeringAxis = new AxisConfig();
            buggy.ThrottleAxis = new AxisConfig();
            buggy.BrakeAxis = new AxisConfig();
        }

        // Calibration is reset whether or not the axes are reset.
        buggy.BuggyCalibration = new BuggyCalibrationConfig();

        input.VirtualGearboxEnabled = false;
        input.MaxPowerPercentage = 100;
        // These are the reset defaults: gearbox off, 100% power, power factor 1.8 (180%).
        input.SimulatedPowerFactor = 1.8;

        // The label matches MaxPowerPercentage = 100 set above; it is written directly rather than
        // going through ApplyPower, so the demo cap is not applied here.
        CurrentPowerMode = "100%";
        OnPropertyChanged(nameof(MaxPowerValue));
        OnPropertyChanged(nameof(SteeringExpo));
        OnPropertyChanged(nameof(SteeringTrim));
        OnPropertyChanged(nameof(ThrottleTrim));
        OnPropertyChanged(nameof(ThrottleExpo));
        OnPropertyChanged(nameof(BrakeExpo));
        OnPropertyChanged(nameof(ThrottleDeadZone));
        OnPropertyChanged(nameof(BrakeDeadZone));
        OnPropertyChanged(nameof(SimulatedPowerFactor));
        OnPropertyChanged(nameof(VirtualGearboxEnabled));
        OnPropertyChanged(nameof(ShiftUpBindingText));
        OnPropertyChanged(nameof(ShiftDownBindingText));
        OnPropertyChanged(nameof(SetupConfigIncomplete));
        OnPropertyChanged(nameof(SwapSteeringThrottle));
        OnPropertyChanged(nameof(IsBuggyCalibrated));
        OnPropertyChanged(nameof(Config));
        TestFfbCommand.NotifyCanExecuteChanged();
        // A single save runs after all changes, so a declined dialog above leaves the file
        // untouched.
        _configService.Save();
    }

    [RelayCommand]
    private void CopyProfileToIndex(int targetIndex)
    {
        if (targetIndex < 0 || targetIndex >= _config.BuggyProfiles.Count) return;
        // Copying onto the active slot is skipped, so the active profile cannot be overwritten by
        // itself.
        if (targetIndex == _config.CurrentProfileIndex) return;

        var targetProfileName = _config.BuggyProfiles[targetIndex].Name;

        if (MessageBox.Show(
            _localizationService["ConfirmProfileCopy", _config.CurrentBuggyProfile.Name, targetProfileName],
            _localizationService["CopyProfile"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Deep-copy the current profiles into the target slot under a "copy" name.
        var current = _config.CurrentInputProfile;
        var buggy = _config.CurrentBuggyProfile;
        // The indexers throw if InputProfiles is shorter than BuggyProfiles, before anything is
        // changed.
        _ = _config.InputProfiles[targetIndex];
        _ = _config.BuggyProfiles[targetIndex];

        var copyName = buggy.Name + " copy";

        // A JSON round trip gives a deep copy, so later edits to the source cannot reach the
        // target; only members that serialise are copied.
        var cloneInput = JsonConvert.DeserializeObject<InputProfile>(JsonConvert.SerializeObject(current))!;
        cloneInput.Name = copyName;
        // The target's previous input and buggy profiles are replaced in full, including device
        // and arming mappings.
        _config.InputProfiles[targetIndex] = cloneInput;

        var cloneBuggy = JsonConvert.DeserializeObject<BuggyProfile>(JsonConvert.SerializeObject(buggy))!;
        cloneBuggy.Name = copyName;
        _config.BuggyProfiles[targetIndex] = cloneBuggy;

        _configService.Save();
        RefreshBuggyProfiles();
    }

    [RelayCommand]
    private void CopyProfile(string? targetProfileName)
    {
        int index = _config.BuggyProfiles.FindIndex(p => p.Name == targetProfileName);
        if (index >= 0)
        {
            CopyProfileToIndex(index);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddProfile))]
    private void AddProfile()
    {
        if (IsConnected)
        {
            MessageBox.Show(_localizationService["CannotChangeProfileWhileConnected"], "Safety - Profile Change Forbidden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // At most 8 profiles; extra calls do nothing.
        if (_config.BuggyProfiles.Count >= MaxProfiles) return;

        // The name numbers the new slot, e.g. with 3 profiles the new one is "Buggy 4"; after
        // removals the names may repeat existing ones.
        int newIdx = _config.BuggyProfiles.Count + 1;
        // Buggy and input profiles are added in step so that the same index addresses both lists.
        _config.BuggyProfiles.Add(new BuggyProfile { Name = $"Buggy {newIdx}" });
        _config.InputProfiles.Add(new InputProfile { Name = $"Profile {newIdx}" });

        _configService.Save();
        RefreshBuggyProfiles();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveProfile))]
    private void RemoveProfile(int index)
    {
        if (IsConnected)
        {
            MessageBox.Show(_localizationService["CannotChangeProfileWhileConnected"], "Safety - Profile Change Forbidden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // At least one profile must remain, so CurrentBuggyProfile always has an entry.
        if (_config.BuggyProfiles.Count <= 1) return;
        if (index < 0 || index >= _config.BuggyProfiles.Count) return;

        var targetProfileName = _config.BuggyProfiles[index].Name;

        if (MessageBox.Show(
            _localizationService["ConfirmProfileRemove", targetProfileName],
            _localizationService["RemoveProfile"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // This is captured before removal, because the index shift below changes
        // CurrentProfileIndex.
        var isCurrent = index == _config.CurrentProfileIndex;

        _config.BuggyProfiles.RemoveAt(index);
        // Both lists are removed at the same index to keep them paired.
        _config.InputProfiles.RemoveAt(index);

        // Removing the last slot while it is active moves selection to the new last slot; removing
        // a slot before the active one shifts the index down by one so the same profile stays
        // active. E.g. active 3, remove 1, and the active index becomes 2.
        if (_config.CurrentProfileIndex >= _config.BuggyProfiles.Count)
        {
            _config.CurrentProfileIndex = _config.BuggyProfiles.Count - 1;
        }
        else if (index < _config.CurrentProfileIndex)
        {
            _config.CurrentProfileIndex--;
        }

        _configService.Save();

        CurrentBuggyProfileName = _config.CurrentBuggyProfile.Name;
        CurrentPowerMode = $"{_config.CurrentInputProfile.MaxPowerPercentage}%";

        OnPropertyChanged(nameof(MaxPowerValue));
        OnPropertyChanged(nameof(EditableProfileName));
        OnPropertyChanged(nameof(ProfileNotes));

        // Only touch the live hardware mapping if the removed profile was the
        // active one: removing an inactive profile must not reset the wheel.
        if (isCurrent)
        {
            OnPropertyChanged(nameof(SteeringExpo));
            OnPropertyChanged(nameof(SteeringTrim));
            OnPropertyChanged(nameof(ThrottleTrim));
            OnPropertyChanged(nameof(SetupConfigIncomplete));
            OnPropertyChanged(nameof(ThrottleExpo));
            OnPropertyChanged(nameof(BrakeExpo));
            OnPropertyChanged(nameof(ThrottleDeadZone));
            OnPropertyChanged(nameof(BrakeDeadZone));
            OnPropertyChanged(nameof(SteeringSpringStrength));
            OnPropertyChanged(nameof(SteeringSpringSpeedFactor));
            OnPropertyChanged(nameof(FfbEndStopStrength));
            OnPropertyChanged(nameof(SteeringAngleDegrees));
            OnPropertyChanged(nameof(SimulatedPowerFactor));
            OnPropertyChanged(nameof(VirtualGearboxEnabled));
            OnPropertyChanged(nameof(ShiftUpBindingText));
            OnPropertyChanged(nameof(ShiftDownBindingText));
            OnPropertyChanged(nameof(SwapSteeringThrottle));

            InitializeDevices();
        }

        RefreshBuggyProfiles();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveProfile))]
    private void RemoveCurrentProfile()
    {
        RemoveProfile(_config.CurrentProfileIndex);
    }

    private void RefreshBuggyProfiles()
    {
        // Both lists are rebuilt from the config each time, so they always match the stored order
        // and names.
        BuggyProfiles.Clear();
        foreach (var bp in _config.BuggyProfiles)
        {
            BuggyProfiles.Add(bp.Name);
        }
        SelectedBuggyProfile = _config.CurrentBuggyProfile.Name;
        // The axis buttons pass Config's axes and Test FFB needs its steering device; both follow
        // the active profile.
        OnPropertyChanged(nameof(Config));
        TestFfbCommand.NotifyCanExecuteChanged();

        ProfileList.Clear();
        for (int i = 0; i < _config.BuggyProfiles.Count; i++)
        {
            ProfileList.Add(new ProfileListItem
            {
                Index = i,
                Name = _config.BuggyProfiles[i].Name,
                IsActive = i == _config.CurrentProfileIndex
            });
        }

        OnPropertyChanged(nameof(EditableProfileName));
        OnPropertyChanged(nameof(ProfileNotes));
        OnPropertyChanged(nameof(CanAddProfile));
        OnPropertyChanged(nameof(CanRemoveProfile));

        // Keep the Add/Remove commands' CanExecute in sync with CanAddProfile/
        // CanRemoveProfile above - WPF commands do not notice these plain
        // properties changing on their own.
        AddProfileCommand.NotifyCanExecuteChanged();
        RemoveProfileCommand.NotifyCanExecuteChanged();
        RemoveCurrentProfileCommand.NotifyCanExecuteChanged();
    }
}
