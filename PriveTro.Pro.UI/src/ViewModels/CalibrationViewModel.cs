/*
 * Lets the user calibrate one axis by watching its live raw reading and capturing that reading as
 * the minimum or maximum. The constructor fills the device list and pre-selects the device and
 * axis stored in the target AxisConfig. It then copies that config's range and inversion and
 * starts a 50 ms dispatcher timer that keeps RawInputValue current. SetMin and SetMax copy the
 * latest reading. Nothing reaches the AxisConfig until SaveCalibration writes every value back and
 * calls ConfigService.Save.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

/// <summary>
/// View model for calibrating a single axis.
/// Provides a raw input live value and min/max capture commands.
/// </summary>
public partial class CalibrationViewModel : ObservableObject
{
    private readonly DirectInputService _inputService;
    private readonly AppConfig _appConfig;
    private readonly ConfigService _configService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// The caller's own AxisConfig instance. It is only changed in SaveCalibration, so the caller
    /// sees saved values through its own reference.
    /// </summary>
    private readonly AxisConfig _targetAxisConfig;
    private DispatcherTimer? _readInputTimer;

    [ObservableProperty]
    private ObservableCollection<DeviceInfo> _availableDevices = new();

    [ObservableProperty]
    private DeviceInfo? _selectedDevice;

    [ObservableProperty]
    private string _selectedAxisName = "X";

    [ObservableProperty]
    private int _rawInputValue;

    [ObservableProperty]
    private int _calibratedMin;

    [ObservableProperty]
    private int _calibratedMax;

    [ObservableProperty]
    private bool _isInverted;

    public LocalizationService LocalizationService => _localizationService;

    public CalibrationViewModel(
        DirectInputService inputService,
        AppConfig appConfig,
        ConfigService configService,
        AxisConfig targetAxisConfig,
        LocalizationService localizationService)
    {
        _inputService = inputService ?? throw new ArgumentNullException(nameof(inputService));
        _appConfig = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _targetAxisConfig = targetAxisConfig ?? throw new ArgumentNullException(nameof(targetAxisConfig));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

        // Runs first so the stored device can be looked up in the filled list, and it also picks
        // the first device as a fallback. If the stored GUID matches no listed device, the lookup
        // below replaces that fallback with null, and polling then reads nothing.
        LoadAvailableDevices();

        // Pre-select the device and axis matching targetAxisConfig
        if (!string.IsNullOrEmpty(_targetAxisConfig.DeviceGuid))
        {
            SelectedDevice = System.Linq.Enumerable.FirstOrDefault(AvailableDevices, d => d.Guid == _targetAxisConfig.DeviceGuid);
        }

        // Falls back to X when the stored axis name is null, the same as the field's initial
        // value.
        SelectedAxisName = _targetAxisConfig.AxisName ?? "X";
        CalibratedMin = _targetAxisConfig.Min;
        CalibratedMax = _targetAxisConfig.Max;
        IsInverted = _targetAxisConfig.Invert;

        InitializeInputPolling();
    }

    private void LoadAvailableDevices()
    {
        AvailableDevices.Clear();
        foreach (var device in _inputService.GetAvailableDevices())
        {
            AvailableDevices.Add(device);
        }

        // Null when the service reports no devices, which makes both the tick handler and
        // SaveCalibration return early.
        SelectedDevice = System.Linq.Enumerable.FirstOrDefault(AvailableDevices);
    }

    private void InitializeInputPolling()
    {
        // Live input readout polling timer at ~20Hz (50ms)
        _readInputTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        // A DispatcherTimer raises Tick on the UI thread, so the handler can set bound properties
        // directly.
        _readInputTimer.Tick += ReadInputTimer_Tick;
        _readInputTimer.Start();
    }

    private void ReadInputTimer_Tick(object? sender, EventArgs e)
    {
        if (SelectedDevice == null)
        {
            return;
        }

        // Reads whichever device and axis are selected at each tick, so a change to either shows
        // up within one interval.
        RawInputValue = _inputService.ReadAxis(SelectedDevice.Guid, SelectedAxisName);
    }

    [RelayCommand]
    private void SetMin()
    {
        // Captures the last polled value, which may be up to one 50 ms tick old.
        CalibratedMin = RawInputValue;
    }

    [RelayCommand]
    private void SetMax()
    {
        CalibratedMax = RawInputValue;
    }

    [RelayCommand]
    private void SaveCalibration()
    {
        if (SelectedDevice == null)
        {
            // Without a device there is no GUID to store, so the AxisConfig is left unchanged.
            LogService.LogError("Cannot save calibration: No device selected.", null);
            return;
        }

        // Apply value parameters back to target axis config
        _targetAxisConfig.DeviceGuid = SelectedDevice.Guid;
        _targetAxisConfig.AxisName = SelectedAxisName;
        _targetAxisConfig.Min = CalibratedMin;
        _targetAxisConfig.Max = CalibratedMax;
        _targetAxisConfig.Invert = IsInverted;

        // Persist configuration
        _configService.Save();

        LogService.LogInfo($"Calibration saved successfully for device {SelectedDevice.Name}, axis {SelectedAxisName}. Min={CalibratedMin}, Max={CalibratedMax}, Inverted={IsInverted}.");
    }

    [RelayCommand]
    private void CancelCalibration()
    {
        // Only stops polling. Captured values stay in this view model, and the AxisConfig keeps
        // whatever it held, including anything from an earlier save.
        _readInputTimer?.Stop();
    }
}
