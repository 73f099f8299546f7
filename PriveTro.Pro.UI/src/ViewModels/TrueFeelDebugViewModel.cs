/*
 * Shows a telemetry receiver's live state and controls a bridge that forwards it. A
 * DispatcherTimer polls the receiver every 100 ms on the UI thread and copies its counters, its
 * latest frame and the bridge's fused angles into bindable properties, then rebuilds the status
 * line. Two commands toggle the receiver and the bridge, and both re-read the services' real state
 * afterwards rather than assuming the toggle worked. Each bridge setting change is pushed to the
 * bridge and saved to config at once. Dispose stops the timer and the receiver.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;

namespace PriveTro.Pro.UI.ViewModels;

/// <summary>
/// Live debug viewer for the telemetry UDP link.
/// Shows exactly what we receive, so we can distinguish
/// "no signal" from "signal arrives but doesn't drive the display".
/// </summary>
public partial class TrueFeelDebugViewModel : ObservableObject, IDisposable
{
    /// <summary>Max age of a frame before we call the link "dead".</summary>
    private const double SilenceThresholdMs = 500;

    private readonly TelemetryReceiverService _receiver;
    private readonly TrueFeelSimHubBridge _simHubBridge;
    private readonly ConfigService _configService;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Null when the last listener toggle did not fail, otherwise its error message.
    /// </summary>
    private string? _listenError;

    [ObservableProperty]
    private bool _isListening;

    [ObservableProperty]
    private string _statusText = "Stopped";

    public string ListenEndpoint => $"{TelemetryReceiverService.DefaultListenIp}:{TelemetryReceiverService.DefaultListenPort}";

    [ObservableProperty]
    private string _decoderName = "";

    [ObservableProperty]
    private long _framesReceived;

    [ObservableProperty]
    private long _framesDecoded;

    [ObservableProperty]
    private long _decodeErrors;

    [ObservableProperty]
    private double _receiveRateHz;

    [ObservableProperty]
    private long _seq;

    [ObservableProperty]
    private double _steer;

    [ObservableProperty]
    private double _speedKmh;

    [ObservableProperty]
    private double _accelX;

    [ObservableProperty]
    private double _accelY;

    [ObservableProperty]
    private double _accelZ;

    [ObservableProperty]
    private double _gyroZ;

    [ObservableProperty]
    private double _yawDeg;

    [ObservableProperty]
    private double _batteryV;

    [ObservableProperty]
    private bool _gpsRepeated;

    [ObservableProperty]
    private bool _isBridgingToSimHub;

    [ObservableProperty]
    private bool _simulatedSpeedEnabled;

    partial void OnSimulatedSpeedEnabledChanged(bool value)
    {
        // The bridge is updated first, then config is saved, so the setting survives a restart.
        _simHubBridge.SimulatedSpeedEnabled = value;
        _configService.Config.TrueFeelSimulatedSpeedEnabled = value;
        _configService.Save();
    }

    [ObservableProperty]
    private double _simulatedSpeedKmh;

    partial void OnSimulatedSpeedKmhChanged(double value)
    {
        // A negative value is set back to 0 on the bound property, which applies and saves the 0.
        if (value < 0) { SimulatedSpeedKmh = 0; return; }
        // Only values of zero or more reach the bridge and config.
        _simHubBridge.SimulatedSpeedKmh = value;
        _configService.Config.TrueFeelSimulatedSpeedKmh = value;
        _configService.Save();
    }

    [ObservableProperty]
    private bool _orientationFusionEnabled;

    partial void OnOrientationFusionEnabledChanged(bool value)
    {
        _simHubBridge.OrientationFusionEnabled = value;
        _configService.Config.TrueFeelOrientationFusionEnabled = value;
        _configService.Save();
    }

    [ObservableProperty]
    private double _fusedPitch;

    [ObservableProperty]
    private double _fusedRoll;

    [ObservableProperty]
    private double _fusedYaw;

    public TrueFeelDebugViewModel(TelemetryReceiverService receiver, TrueFeelSimHubBridge simHubBridge, ConfigService configService)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _simHubBridge = simHubBridge ?? throw new ArgumentNullException(nameof(simHubBridge));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));

        // These assignments run the change handlers above whenever the bridge's value differs from
        // the field's default, which writes the same value back and saves config. The services
        // must therefore be assigned before this point.
        IsBridgingToSimHub = _simHubBridge.IsRunning;
        SimulatedSpeedEnabled = _simHubBridge.SimulatedSpeedEnabled;
        SimulatedSpeedKmh = _simHubBridge.SimulatedSpeedKmh;
        OrientationFusionEnabled = _simHubBridge.OrientationFusionEnabled;
        DecoderName = _receiver.DecoderName;
        IsListening = _receiver.IsListening;

        // The ticks run on the dispatcher thread, so the properties can be set directly without
        // marshalling.
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();

        // Start listening straight away so the page shows a live readout
        // (and "no data" when nothing is sending). If the receiver is already
        // running, leave it running.
        if (!_receiver.IsListening)
        {
            ToggleListening();
        }
        else
        {
            // Before the first tick, ReceiveRateHz is still 0, so a receiving status would read
            // "0.0 Hz" until the timer fires.
            UpdateStatus();
        }
    }

    /// <summary>
    /// Polls the receiver's snapshot counters into bindable properties.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        FramesReceived = _receiver.FramesReceived;
        FramesDecoded = _receiver.FramesDecoded;
        DecodeErrors = _receiver.DecodeErrors;
        ReceiveRateHz = Math.Round(_receiver.ReceiveRateHz, 1);

        // With no frame yet, the frame fields keep their previous values, which start at zero.
        var frame = _receiver.LastFrame;
        if (frame is not null)
        {
            Seq = frame.Seq;
            Steer = Math.Round(frame.Steer, 4);
            SpeedKmh = Math.Round(frame.SpeedKmh, 2);
            // AccelG is indexed 0 to 2 for X, Y and Z. From GyroDps, only index 2 is read.
            AccelX = Math.Round(frame.AccelG[0], 3);
            AccelY = Math.Round(frame.AccelG[1], 3);
            AccelZ = Math.Round(frame.AccelG[2], 3);
            GyroZ = Math.Round(frame.GyroDps[2], 2);
            YawDeg = Math.Round(frame.YawDeg, 2);
            BatteryV = Math.Round(frame.BatteryV, 2);
            GpsRepeated = frame.IsGpsRepeated;
        }

        // With fusion off, the fused values are not cleared and keep the last angles read.
        if (OrientationFusionEnabled)
        {
            FusedPitch = Math.Round(_simHubBridge.LastFusedPitchDeg, 1);
            FusedRoll = Math.Round(_simHubBridge.LastFusedRollDeg, 1);
            FusedYaw = Math.Round(_simHubBridge.LastFusedYawDeg, 1);
        }

        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (!_receiver.IsListening)
        {
            StatusText = _listenError ?? "Stopped (not listening)";
            return;
        }

        // A negative value is treated as "no frame yet". A value of exactly 500 still counts as
        // receiving, because only values above the threshold are silent.
        var silenceMs = _receiver.MillisecondsSinceLastFrame;
        if (silenceMs < 0)
        {
            StatusText = "Listening on " + ListenEndpoint + " - waiting for first frame...";
            return;
        }

        if (silenceMs > SilenceThresholdMs)
        {
            // For example, 2000 ms of silence reads "no frame for 2.0s".
            StatusText = $"SILENT - no frame for {silenceMs / 1000:F1}s (is the mock running?)";
            return;
        }

        // This uses the rate rounded on the last tick, not a fresh read from the receiver.
        StatusText = $"Receiving @ {ReceiveRateHz:F1} Hz";
    }

    [RelayCommand]
    private void ToggleListening()
    {
        try
        {
            // Cleared before the attempt so an old error does not outlive a successful toggle.
            _listenError = null;
            if (_receiver.IsListening)
            {
                _receiver.Stop();
            }
            else
            {
                _receiver.Start(TelemetryReceiverService.DefaultListenIp, TelemetryReceiverService.DefaultListenPort);
            }
        }
        catch (Exception ex)
        {
            // The stopped status keeps showing this text until the next toggle.
            StatusText = _listenError = "Failed to toggle listener: " + ex.Message;
            LogService.LogError("TrueFeelDebugViewModel: toggle listening failed", ex);
        }
        // Read back from the receiver whether or not the call threw, so the toggle reflects what
        // actually happened. UpdateStatus then replaces the catch's text unless the receiver is
        // stopped.
        IsListening = _receiver.IsListening;
        UpdateStatus();
    }

    [RelayCommand]
    private void ToggleSimHubBridge()
    {
        try
        {
            if (_simHubBridge.IsRunning)
            {
                _simHubBridge.Stop();
            }
            else
            {
                _simHubBridge.Start();
            }
        }
        catch (Exception ex)
        {
            StatusText = "Failed to toggle SimHub bridge: " + ex.Message;
            LogService.LogError("TrueFeelDebugViewModel: toggle SimHub bridge failed", ex);
        }
        // Both states are re-read from the services. The status refresh that follows rewrites
        // StatusText from the receiver state.
        IsBridgingToSimHub = _simHubBridge.IsRunning;
        IsListening = _receiver.IsListening;
        UpdateStatus();
    }

    public void Dispose()
    {
        // After it is stopped and its handler detached, no further ticks reach this instance.
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        // The receiver is stopped here even if it was already running when this view model was
        // built.
        if (_receiver.IsListening)
        {
            _receiver.Stop();
        }
    }
}
