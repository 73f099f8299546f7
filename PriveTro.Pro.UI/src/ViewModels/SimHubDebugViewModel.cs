using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

/// <summary>
/// SimHub Debug tab: lets the user manually drive the SimHub JSON stream so that
/// motion/gear/RPM behaviour can be reproduced without actually playing a racing sim.
/// </summary>
public partial class SimHubDebugViewModel : ObservableObject, IDisposable
{
    private readonly PhysicsService _physics;
    private readonly AppConfig _config;
    private readonly ConfigService _configService;
    private readonly Random _rng = new Random();
    public LocalizationService LocalizationService => _localizationService;
    public string SimHubIp
    {
        get => _config.SimHubIp;
        set
        {
            if (_config.SimHubIp != value)
            {
                _config.SimHubIp = value;
                OnPropertyChanged();
            }
        }
    }

    public int SimHubUdpPort
    {
        get => _config.SimHubUdpPort;
        set
        {
            // Out-of-range ports (0, negatives, 65536 and up) are silently ignored and raise no
            // change notification, so the UI keeps showing the old value.
            if (_config.SimHubUdpPort != value && value > 0 && value < 65536)
            {
                _config.SimHubUdpPort = value;
                OnPropertyChanged();
            }
        }
    }
    private readonly LocalizationService _localizationService;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private DateTime _sweepStartUtc;
    private DateTime _rallyStartUtc;
    private DateTime _impactStartUtc = DateTime.MinValue;
    private const double SweepPeriodSeconds = 8.0;
    private const double SweepMaxSpeedKmh = 60.0;
    private const double ImpactDurationSeconds = 0.40;

    [ObservableProperty]
    private double _speedKmh;

    [ObservableProperty]
    private double _rpms;

    [ObservableProperty]
    private double _maxRpm = 8000;

    [ObservableProperty]
    private string _gear = "N";

    [ObservableProperty]
    private bool _sweepActive;
    /// <summary>Gear labels exposed to the ComboBox.</summary>
    public List<string> AvailableGears { get; } = new List<string> { "R", "N", "1", "2", "3", "4", "5", "6", "7", "8" };

    [ObservableProperty]
    private double _throttle;

    [ObservableProperty]
    private double _brake;

    [ObservableProperty]
    private double _steering;

    [ObservableProperty]
    private double _accelerationSurge;

    [ObservableProperty]
    private double _accelerationSway;

    [ObservableProperty]
    private double _accelerationHeave;
    [ObservableProperty]
    private double _orientationYaw;

    [ObservableProperty]
    private double _orientationPitch;

    [ObservableProperty]
    private double _orientationRoll;

    [ObservableProperty]
    private bool _sendAsRadians;

    [ObservableProperty]
    private string _statusText = "Idle";

    [ObservableProperty]
    private int _packetsSent;
    [ObservableProperty]
    private bool _rallyActive;

    public SimHubDebugViewModel(
        PhysicsService physics,
        AppConfig config,
        ConfigService configService,
        LocalizationService localizationService)
    {
        _physics = physics ?? throw new ArgumentNullException(nameof(physics));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));

        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(20) // 50 Hz, mirrors SimHub JSON cadence
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();

        StatusText = "Active — sending packets at 50 Hz";
    }

    /// <summary>
    /// Recomputes and transmits one debug JSON packet per <see cref="_timer"/> tick.
    /// Sweep computation runs first when active, then transient motion bumps are
    /// decayed, then the final frame is composed and handed to the <see cref="PhysicsService"/>.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        // Sweep runs before rally, so if both flags were ever set in the same tick, rally would
        // overwrite the sweep's speed and surge.
        if (SweepActive)
        {
            var elapsed = (DateTime.UtcNow - _sweepStartUtc).TotalSeconds;
            // Sweep speed is a raised cosine: 0 km/h at the start, 60 km/h at half the 8 s period
            // (4 s), back to 0 at 8 s, so the curve never goes negative.
            var cycle = (2 * Math.PI * elapsed) / SweepPeriodSeconds;
            SpeedKmh = SweepMaxSpeedKmh * (0.5 - 0.5 * Math.Cos(cycle));
            // Rpms is left untouched; surge follows the slope of the speed curve (km/h/s -> m/s^2).
            AccelerationSurge = (SweepMaxSpeedKmh / 2) * (2 * Math.PI / SweepPeriodSeconds) * Math.Sin(cycle) / 3.6;
        }
        if (RallyActive)
        {
            // Sum-of-sines + white noise.
            var rallyElapsed = (DateTime.UtcNow - _rallyStartUtc).TotalSeconds;
            SpeedKmh = 55 + 25 * Math.Sin(rallyElapsed * 0.7);
            // RPM tracks speed at 100 rpm per km/h plus up to 1500 of noise, so 80 km/h gives 8000
            // to 9500 and can exceed MaxRpm.
            Rpms = SpeedKmh * 100.0 + _rng.NextDouble() * 1500.0;
            AccelerationSurge = 8 * Math.Sin(rallyElapsed * 1.3) + 4 * Math.Sin(rallyElapsed * 3.1);
            AccelerationSway = 10 * Math.Sin(rallyElapsed * 0.9);
            Steering = Math.Sin(rallyElapsed * 0.9);
            // About one tick in twenty (roughly 2.5 times per second at 50 Hz) adds a 12 m/s^2
            // heave jolt on top of the sine.
            AccelerationHeave = 6 * Math.Sin(rallyElapsed * 5.7) + (_rng.NextDouble() < 0.05 ? 12 : 0);
            OrientationRoll = 8 * Math.Sin(rallyElapsed * 0.9);
            OrientationPitch = -3 * Math.Sin(rallyElapsed * 1.3);
            // Yaw accumulates each tick rather than being set from time; C# % keeps the sign, so
            // the value stays within (-360, 360) and can go negative.
            OrientationYaw = (OrientationYaw + 0.5 * Math.Sin(rallyElapsed * 0.4)) % 360;
            // Throttle and brake come from the same surge value clamped to 0..1, so they are never
            // both non-zero; a surge of 5 gives throttle 0.5, brake 0.
            Throttle = Math.Max(0, Math.Min(1, AccelerationSurge / 10));
            Brake = Math.Max(0, Math.Min(1, -AccelerationSurge / 10));
            // Gear is one plus every 15 km/h, clamped to 1..6: 30 km/h gives 3, and rally speed
            // (30..80 km/h) stays within 3..6.
            var rGearIdx = Math.Max(1, Math.Min(6, (int)(SpeedKmh / 15) + 1));
            Gear = rGearIdx.ToString();
        }
        // One-shot impact bump that decays over `ImpactDurationSeconds`.
        var impactBump = 0.0;
        // DateTime.MinValue marks "no impact pending"; it is reset once the bump has fully decayed
        // so later ticks skip this block.
        if (_impactStartUtc != DateTime.MinValue)
        {
            var age = (DateTime.UtcNow - _impactStartUtc).TotalSeconds;
            if (age < ImpactDurationSeconds)
            {
                // Linear decay from 18 m/s^2 to 0 over 0.4 s: at 0.1 s the bump is 13.5, at 0.3 s
                // it is 4.5.
                impactBump = 18.0 * (1.0 - age / ImpactDurationSeconds);
            }
            else
            {
                _impactStartUtc = DateTime.MinValue;
            }
        }

        var frame = new SimHubDebugFrame
        {
            SpeedKmh = SpeedKmh,
            Rpms = Rpms,
            MaxRpm = MaxRpm,
            Gear = Gear,
            Throttle = Throttle,
            Brake = Brake,
            AccelerationSurge = AccelerationSurge,
            AccelerationSway = AccelerationSway,
            // Fold the impact bump into the Heave channel (vertical kick) so the
            // receiver sees a momentary spike.
            AccelerationHeave = AccelerationHeave + impactBump,
            OrientationYawWorld = OrientationYaw,
            OrientationPitch = OrientationPitch,
            OrientationRoll = OrientationRoll,
            SendAsRadians = SendAsRadians,
            SteeringInput = Steering,
            WheelSlipImpact = Math.Min(1.0, (AccelerationHeave + impactBump) / 18.0)
        };

        _physics.SendDebugSimulationFrame(frame);
        PacketsSent++;
    }

    [RelayCommand]
    private void ApplyNetworkSettings()
    {
        try
        {
            // Persist so the change survives app restarts.
            _configService.Save();

            // Write the plugin's sibling config JSON so it can switch ports.
            var pluginConfigPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CysaRa", "PriveTro", "SimHubPlugin.json");
            // CreateDirectory does nothing if the folder already exists, so this is safe to run on
            // every apply.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pluginConfigPath)!);
            // Overwrites the whole file with only the port field; any other keys in it are lost.
            System.IO.File.WriteAllText(pluginConfigPath,
                Newtonsoft.Json.JsonConvert.SerializeObject(new { port = SimHubUdpPort },
                    Newtonsoft.Json.Formatting.Indented));

            StatusText = $"Settings applied — plugin will switch to port {SimHubUdpPort} (hot-reload).";
        }
        catch (Exception ex)
        {
            // Any I/O or save failure is reported through the status line instead of being thrown
            // into the UI command.
            StatusText = "Failed to apply settings: " + ex.Message;
        }
    }
    [RelayCommand]
    private void TriggerImpact()
    {
        // A short Heave spike.
        _impactStartUtc = DateTime.UtcNow;
        StatusText = "Impact triggered";
    }

    [RelayCommand]
    private void AccelRamp()
    {
        Throttle = 1.0;
        Brake = 0.0;
        AccelerationSurge = 12.0;   // peak longitudinal accel
        Rpms = 6500;                 // push into 3rd gear on a typical GT car
        Gear = "3";
        StatusText = "Hard accel";
    }

    [RelayCommand]
    private void BrakeRamp()
    {
        Throttle = 0.0;
        Brake = 1.0;
        AccelerationSurge = -12.0;
        OrientationPitch = 4.0;      // nose-down attitude under braking
        StatusText = "Hard brake";
    }

    [RelayCommand]
    private void TurnLeft()
    {
        Steering = -0.8;
        AccelerationSway = -8.0;    // negative sway = leftward in SimHub convention
        OrientationRoll = -7.0;     // chassis hangs out to the left
        StatusText = "Hard left";
    }

    [RelayCommand]
    private void TurnRight()
    {
        Steering = 0.8;
        AccelerationSway = 8.0;
        OrientationRoll = 7.0;
        StatusText = "Hard right";
    }

    [RelayCommand]
    private void CenterSteering()
    {
        Steering = 0.0;
        AccelerationSway = 0.0;
        OrientationRoll = 0.0;
    }

    /// <summary>
    /// Hard reset: stops the sweep, rally mode, zeros every spatial/pose value,
    /// and clears the impact decay timer. Used by the "Stop all" button so the
    /// user can be certain the deck returns to neutral when they're done.
    /// </summary>
    [RelayCommand]
    private void StopAll()
    {
        SweepActive = false;
        RallyActive = false;
        SpeedKmh = 0;
        Rpms = 0;
        Gear = "N";
        Throttle = 0;
        Brake = 0;
        Steering = 0;
        AccelerationSurge = 0;
        AccelerationSway = 0;
        AccelerationHeave = 0;
        OrientationYaw = 0;
        OrientationPitch = 0;
        OrientationRoll = 0;
        // Clearing the impact anchor stops any in-flight heave bump on the very next tick.
        _impactStartUtc = DateTime.MinValue;
        StatusText = "All effects stopped";
    }

    /// <summary>
    /// React to SweepActive property changes: anchors the cycle so the curve
    /// always starts from 0 km/h.
    /// </summary>
    partial void OnSweepActiveChanged(bool value)
    {
        if (value)
        {
            _sweepStartUtc = DateTime.UtcNow;
            // Sweep and rally are mutually exclusive.
            RallyActive = false;
            StatusText = "Slow sweep active";
        }
        else
        {
            StatusText = "Sweep stopped";
        }
    }
    partial void OnRallyActiveChanged(bool value)
    {
        if (value)
        {
            _rallyStartUtc = DateTime.UtcNow;
            // Hand control from sweep to rally explicitly when both buttons share state.
            SweepActive = false;
            StatusText = "🏁 RALLY MODE — chaotic mixed-axis motion";
        }
        else
        {
            StatusText = "Rally mode stopped";
        }
    }
    public void Dispose()
    {
        // Unhooking the handler lets the dispatcher timer release this view model; without it the
        // timer keeps sending packets.
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
    }
}
