/*
 * Turns decoded IMU telemetry into motion input. For each frame from the receiver, it maps
 * acceleration axes and signs to surge, sway and heave, high-pass filters heave, optionally fuses
 * gyro and acceleration into pitch, roll and yaw, and sends one SimHubDebugFrame to the physics
 * service. Start makes sure the receiver listens on its default endpoint and subscribes the
 * handler. Stop only unsubscribes and leaves the receiver running. The handler runs on the
 * receiver's listen thread and reads the axis, sign, alpha and speed properties on every frame.
 */
using System;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// Kapselt die gesamte True-Feel-SimHub-Brücke: holt Telemetrie vom
/// <see cref="TelemetryReceiverService"/>, berechnet Heave-HPF und Orientierung
/// und sendet die aufbereiteten Daten per <see cref="PhysicsService.SendDebugSimulationFrame"/>.
/// </summary>
public sealed class TrueFeelSimHubBridge : IDisposable
{
    private const double GravityMS2 = 9.81;

    private readonly TelemetryReceiverService _receiver;
    private readonly PhysicsService _physics;
    private readonly AppConfig _config;
    private bool _running;

    // DSP-Parameter (werden vor Start() konfiguriert)
    public int SurgeAxisIndex { get; set; }
    /// <summary>
    /// These are indices into both AccelG and GyroDps; by default elements 0, 1 and 2 map to surge,
    /// sway and heave. Each Sign multiplies both the acceleration and the gyro rate of its axis.
    /// </summary>
    public int SwayAxisIndex  { get; set; } = 1;
    public int HeaveAxisIndex { get; set; } = 2;
    public double SurgeSign   { get; set; } = 1.0;
    public double SwaySign    { get; set; } = 1.0;
    public double HeaveSign   { get; set; } = 1.0;
    public double HeaveHighPassAlpha { get; set; } = 0.01;

    // Simulierte Geschwindigkeit
    public bool   SimulatedSpeedEnabled { get; set; } = false;
    public double SimulatedSpeedKmh     { get; set; }

    // Laufzeitstatus für Orientierung (Diagnose)
    public bool   OrientationFusionEnabled { get; set; } = false;
    public double LastFusedPitchDeg { get; private set; }
    public double LastFusedRollDeg  { get; private set; }
    public double LastFusedYawDeg   { get; private set; }

    public bool IsRunning => _running;

    // HPF-Zustand
    private double _heaveHpState = 0.0;

    // Orientierungsfilter
    private readonly ImuOrientationFilter _orientationFilter = new();
    private DateTime _lastOrientationTime = DateTime.MinValue;

    public TrueFeelSimHubBridge(
        TelemetryReceiverService receiver,
        PhysicsService        physics,
        AppConfig             config)
    {
        _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
        _physics  = physics  ?? throw new ArgumentNullException(nameof(physics));
        _config   = config   ?? throw new ArgumentNullException(nameof(config));

        // Config values are copied once here; later config changes reach the bridge only through
        // these properties.
        SimulatedSpeedEnabled       = _config.TrueFeelSimulatedSpeedEnabled;
        SimulatedSpeedKmh           = _config.TrueFeelSimulatedSpeedKmh;
        OrientationFusionEnabled    = _config.TrueFeelOrientationFusionEnabled;
    }

    public void Start()
    {
        if (_running) return;

        if (!_receiver.IsListening)
            _receiver.Start(TelemetryReceiverService.DefaultListenIp, TelemetryReceiverService.DefaultListenPort);

        // Clearing the timestamp gives the first fused frame after Start dt = 0. The heave filter
        // state is not reset and carries across Stop and Start.
        _orientationFilter.Reset();
        _lastOrientationTime = DateTime.MinValue;

        _receiver.FrameReceived += OnTelemetryFrame;
        _running = true;

        LogService.LogInfo("TrueFeelSimHubBridge gestartet");
    }

    public void Stop()
    {
        if (!_running) return;

        _receiver.FrameReceived -= OnTelemetryFrame;
        _running = false;

        LogService.LogInfo("TrueFeelSimHubBridge gestoppt");
    }

    private void OnTelemetryFrame(TelemetryFrame f)
    {
        // Frames with fewer than three acceleration values are dropped and send nothing.
        if (f?.AccelG == null || f.AccelG.Length < 3) return;

        // IMU-Rohdaten auf Achsen abbilden, Heave in m/s² umrechnen
        double surge = SurgeSign * f.AccelG[SurgeAxisIndex];
        double sway  = SwaySign  * f.AccelG[SwayAxisIndex];
        double heaveG = HeaveSign * f.AccelG[HeaveAxisIndex];
        double heaveMs = heaveG * GravityMS2;

        // Heave High-Pass-Filter: entfernt langsame Anteile und lässt nur schnelle
        // dynamische Änderungen durch
        _heaveHpState += HeaveHighPassAlpha * (heaveMs - _heaveHpState);
        double heaveFiltered = heaveMs - _heaveHpState;

        // Orientierung
        double p = 0, r = 0, y = 0;

        if (OrientationFusionEnabled && f.GyroDps != null && f.GyroDps.Length >= 3)
        {
            // Zeitdelta für den Filter bestimmen
            DateTime now = DateTime.UtcNow;
            // dt spans back to the previous fused frame, not the previous frame. While fusion is
            // off the timestamp does not advance, so re-enabling fusion gives one dt covering the
            // whole pause.
            double dt = _lastOrientationTime == DateTime.MinValue
                ? 0
                : (now - _lastOrientationTime).TotalSeconds;
            _lastOrientationTime = now;

            // Gyro nach Achsen-/Vorzeichen-Transformation
            double gx = SurgeSign * f.GyroDps[SurgeAxisIndex];
            double gy = SwaySign  * f.GyroDps[SwayAxisIndex];
            double gz = HeaveSign * f.GyroDps[HeaveAxisIndex];

            // The filter receives acceleration in g, not m/s².
            _orientationFilter.Update(surge, sway, heaveG, gx, gy, gz, dt);

            // Pitch / Roll / Yaw in Grad
            p = _orientationFilter.PitchDeg;
            r = _orientationFilter.RollDeg;
            y = _orientationFilter.YawDeg;

            // These diagnostic angles update only on fused frames. With fusion off they keep their
            // last values while the sent frame carries zeros.
            LastFusedPitchDeg = p;
            LastFusedRollDeg  = r;
            LastFusedYawDeg   = y;
        }

        // Debug-Frame erstellen und an PhysicsService übergeben
        var debugFrame = new SimHubDebugFrame
        {
            AccelerationSurge = surge * GravityMS2,
            AccelerationSway  = sway  * GravityMS2,
            AccelerationHeave = heaveFiltered,
            SpeedKmh = SimulatedSpeedEnabled ? SimulatedSpeedKmh : f.SpeedKmh,
            Gear = "0",
            Rpms = 0,
            Throttle = 0,
            Brake = 0,
            SteeringInput = f.Steer,
            OrientationPitch = p,
            OrientationRoll  = r,
            OrientationYawWorld = y,
            SendAsRadians = false
        };

        // Surge and sway become m/s² here, while heave is already converted and filtered. The
        // angles go out in degrees, hence SendAsRadians false. Gear, RPM, throttle and brake are
        // fixed values.
        _physics.SendDebugSimulationFrame(debugFrame);
    }

    public void Dispose() => Stop();
}
