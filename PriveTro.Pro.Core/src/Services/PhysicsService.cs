/*
 * Simulates a virtual vehicle speed, gear and engine RPM from throttle and brake input, turns the
 * result into a throttle PWM value, and sends telemetry over one UDP client to the configured
 * SimHub address. The telemetry goes out as JSON packets and as DR2-style motion frames.
 * CalculatePhysics is meant to run once per control tick: it updates the speed, RPM and
 * last-net-input fields, which the shift methods, GetVMaxKmh and the telemetry senders then read.
 * Speed changes by fixed amounts per call, not per elapsed time, so the calling rate sets how fast
 * the car accelerates. The debug senders skip the simulation and send values supplied by the
 * caller, and SendDebugSimulationFrame also pauses the simulated DR2 stream for 750 ms.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services
{
    public class PhysicsService
    {
        private UdpClient _extendedUdpClient;
        private readonly Stopwatch _simTimer = Stopwatch.StartNew();
        /// <summary>
        /// Static, so every instance shares it. It starts at MinValue, which keeps external
        /// telemetry inactive until SendDebugSimulationFrame stamps it.
        /// </summary>
        private static DateTime _lastExternalDr2Packet = DateTime.MinValue;
        /// <summary>
        /// The previous sample time and speed let SendExtendedTelemetry estimate acceleration from
        /// the change between two calls.
        /// </summary>
        private DateTime _lastTelemetrySampleUtc = DateTime.UtcNow;
        private double _lastTelemetrySpeedKmh;
        private AppConfig _config;
        private const double ExternalTelemetryTimeoutMs = 750.0;

        /// <summary>
        /// True for 750 ms after the last external frame. SendExtendedTelemetry checks it and skips
        /// its own simulated DR2 frame so the two streams don't mix.
        /// </summary>
        public bool IsExternalTelemetryActive => (DateTime.UtcNow - _lastExternalDr2Packet).TotalMilliseconds < ExternalTelemetryTimeoutMs;

        // --- Variables para Transmisión de Telemetría HUD RC (SimHub) ---
        public double GetVMaxKmh()
        {
            // With the gearbox off, the speed cap is 100 km/h. With it on, the cap is VMaxKmH
            // (260), which equals the sixth-gear top speed.
            if (!_config.VirtualGearboxEnabled)
            {
                return 100.0;
            }

            return VMaxKmH;
        }
        /// <summary>
        /// Stays within 1..GearCount because ShiftUp stops at GearCount and ShiftDown stops at 1,
        /// so it is always a valid index into the gear tables, where slot 0 is unused.
        /// </summary>
        private int _currentGear = 1;
        public int CurrentGear => _currentGear;
        private bool GearPowerMode => _config.VirtualGearboxEnabled && _config.GearPowerLimitEnabled;
        /// <summary>
        /// Power mode scales forward power by gear, for example gear 3 gives 3/6 = 0.5 and gear 6
        /// gives 1.0. Outside power mode the factor is 1.
        /// </summary>
        public double GearPowerFactor => GearPowerMode ? Math.Clamp(_currentGear, 1, GearCount) / (double)GearCount : 1.0;
        public double VirtualSpeed => _vSpeed;
// ------------------------------------------------------------------

        private double _simulatedRpm = DefaultIdleRpm;
        public int LastThrottlePwm => _lastThrottlePwm;
        public double LastNetInput => _lastNetInput;
        private const double Drag = 0.2;
        private double _vSpeed;
        private double _lastNetInput;
        private ILicenseState _license;
        /// <summary>
        /// Starts at neutral so LastThrottlePwm reports centre before the first CalculatePhysics
        /// call.
        /// </summary>
        private int _lastThrottlePwm = PwmCenter;

        public void SetLicenseState(ILicenseState license) => _license = license;

        public PhysicsService(AppConfig config)
        {
            _config = config;
            // If creation fails, the client stays null: the debug senders return early and
            // SendExtendedTelemetry's catch absorbs the failed send.
            try { _extendedUdpClient = new UdpClient(); }
            catch (Exception ex) { LogService.LogError("PhysicsService.Constructor", ex); }
        }

        public void ShiftUp(bool isConnected)
        {
            // Shifting only takes effect while connected with the virtual gearbox on; otherwise
            // the call is a no-op.
            if (!isConnected || !_config.VirtualGearboxEnabled)
            {
                return;
            }

            if (_currentGear < GearCount)
            {
                _currentGear++;
                OnGearChanged();
            }
        }

        public void ShiftDown(bool isConnected)
        {
            if (!isConnected || !_config.VirtualGearboxEnabled || _currentGear <= 1)
            {
                return;
            }

            // The downshift limit is 95% of the lower gear's top speed, for example 150 × 0.95 =
            // 142.5 km/h when going from 3rd to 2nd. At 160 km/h that downshift is refused.
            double downshiftCap = _gearTopSpeeds[_currentGear - 1] * GearShiftWindow;
            // In power mode the speed check is skipped, so a downshift is allowed at any speed.
            if (!GearPowerMode && _vSpeed > downshiftCap)
            {
                return;
            }

            if (_currentGear > 1)
            {
                _currentGear--;
                OnGearChanged();
            }
        }

        public int CalculatePhysics(double rawThrottle01, double rawBrake01)
        {
            // Throttle minus brake gives one signed input, for example 0.8 − 0.3 = 0.5. Full brake
            // with no throttle gives −1.
            double combinedInput = rawThrottle01 - rawBrake01;

            if (_config.BuggyCalibration.InvertThrottle) combinedInput = -combinedInput;

            combinedInput = Math.Clamp(combinedInput, -1.0, 1.0);

            // Values within ±0.03 of zero count as no input, so a small resting offset doesn't
            // creep the car.
            if (Math.Abs(combinedInput) < 0.03)
                combinedInput = 0.0;

            double powerScale = Math.Clamp(_config.CurrentInputProfile.MaxPowerPercentage / 100.0, 0.0, 1.0);
            // With no license state set, no cap applies. A non-Pro license caps power at 20%.
            if (_license != null && !_license.IsProVersion)
                powerScale = Math.Min(powerScale, 0.2);

            // The reverse minimum is applied after the license cap, so reverse gets 0.5 even when
            // forward power is capped at 0.2.
            double appliedScale = (combinedInput < 0 && _config.ReverseMinHalf)
                ? Math.Max(powerScale, ReverseMinPowerScale)
                : powerScale;
            double finalInput = Math.Clamp(combinedInput * appliedScale, -1.0, 1.0);
            // Gear power scaling reduces forward input only; reverse and braking stay unscaled.
            if (finalInput > 0)
                finalInput *= GearPowerFactor;
            _lastNetInput = finalInput;

            double appliedThrottle = Math.Max(0.0, finalInput);
            double netThrottle = appliedThrottle;

            // The profile's power factor, clamped to 0.5..6, multiplies the base acceleration of
            // 0.9 km/h per call.
            double simMult = Math.Clamp(_config.CurrentInputProfile.SimulatedPowerFactor, 0.5, 6.0);

            double accelCoef = 0.9 * simMult;
            double coastDecel = 0.1;
            double brakeCoef = 2.0;

            // Drag grows with the square of the speed fraction, for example 130 of 260 km/h gives
            // 0.02 + 0.25 × 0.75 = 0.2075 km/h per call.
            double speedPenalty = Math.Clamp(_vSpeed / GetVMaxKmh(), 0.0, 1.0);
            var baseDrag = 0.02 + (speedPenalty * speedPenalty * 0.75);

            bool isMaxGear = _config.VirtualGearboxEnabled && _currentGear == GearCount;

            if (_config.VirtualGearboxEnabled)
            {
                double GearTop = _gearTopSpeeds[_currentGear];
                // Within 0.5 km/h of the gear's top speed, thrust is cut below sixth gear. The
                // call then applies coasting plus full drag, so with throttle held the speed dips
                // just under the gear top and climbs back until the driver shifts up.
                if (_vSpeed >= GearTop - 0.5)
                {
                    if (!isMaxGear) // 6ta marcha simula aceleración y pelea con la física real del VMax
                        netThrottle = 0.0; // Inercia pura hasta que el carro agarre las RPM de la nueva marcha
                }
            }

            // Input below −0.1 subtracts |input| × 2 km/h per call. Speed never goes below zero,
            // so braking and reverse only slow the virtual car.
            if (finalInput < -0.1)
                _vSpeed -= Math.Abs(finalInput) * brakeCoef;
            else if (netThrottle > 0.1)
            {
                if (_config.VirtualGearboxEnabled)
                {
                    double GearTop = _gearTopSpeeds[_currentGear];
                    double GearMax = _gearForces[_currentGear];
                    double vNorm = GearTop > 0 ? Math.Clamp((GearTop - _vSpeed) / GearTop, 0.0, 1.0) : 0.0;

                    // With the gearbox on, thrust fades toward the gear's top speed. For example,
                    // in gear 1 at 0 km/h with full throttle: 0.9 × 1.0 × (0.2 + 0.8 × 1) × 1 =
                    // 0.9 km/h. At 50 km/h vNorm is 0.5, so thrust is 0.9 × 0.6 = 0.54.
                    double displayBoost = accelCoef * GearMax * (Drag + (0.8 * vNorm)) * netThrottle;
                    _vSpeed += displayBoost;
                }
                else
                {
                    _vSpeed += accelCoef * netThrottle;
                }
            }
            else
            {
                // Inputs between −0.1 and 0.1, and throttle cut at a gear top, lose 0.1 km/h per
                // call.
                _vSpeed -= coastDecel;
            }

            // With throttle applied, only part of the drag is kept: 30% at full throttle, rising
            // to all of it as throttle drops.
            if (finalInput <= 0.1) _vSpeed -= baseDrag;
            else _vSpeed -= baseDrag * (0.3 + 0.7 * (1.0 - netThrottle));

            if (_vSpeed < 0) _vSpeed = 0;

            // --- CHIP VELOCIDAD VIRTUAL (Simulado Realista) ---
            if (_config.VirtualGearboxEnabled)
            {
                // Cap the speed to the current gear's top speed.
                _vSpeed = Math.Min(_vSpeed, _gearTopSpeeds[_currentGear]);
            }
            // The overall cap applies after the gear cap, so with the gearbox off speed stops at
            // 100 km/h.
            if (_vSpeed > GetVMaxKmh()) _vSpeed = GetVMaxKmh();
            // --------------------------------------------------
            
            // Simulate RPM
            if (_config.VirtualGearboxEnabled)
            {
                double GearTop = _gearTopSpeeds[_currentGear];
                // How far we are into the current gear's range (0.0 at start of gear, 1.0 at top of gear)
                double gearProgress = GearTop > 0 ? Math.Clamp(_vSpeed / GearTop, 0.0, 1.0) : 0.0;
                
                // RPM goes from DefaultIdleRpm to DefaultMaxRpm smoothly across the gear's speed range
                double targetRpm = DefaultIdleRpm + (gearProgress * 7100.0);
                
                // Add a little bit of roar from throttle
                if (appliedThrottle > 0.05) targetRpm += appliedThrottle * 350.0;
                // Holding throttle at the gear's top speed pegs the target at redline.
                if (_vSpeed >= GearTop - 0.5 && appliedThrottle > 0.1) targetRpm = DefaultMaxRpm;
                
                // RPM moves 20% of the way to the target on each call, for example from 1000
                // toward 3000 gives 1400.
                _simulatedRpm += (targetRpm - _simulatedRpm) * 0.2;
                _simulatedRpm = Math.Clamp(_simulatedRpm, DefaultIdleRpm, DefaultMaxRpm);
            }
            else
            {
                // Just use a generic rpm based on speed so the slider has something to move
                double base_rpm = DefaultIdleRpm + (Math.Clamp(_vSpeed / VMaxKmH, 0.0, 1.0) * 2500.0);
                // Without the gearbox, RPM is set directly with no smoothing, for example 100 km/h
                // gives 900 + 100/260 × 2500 ≈ 1862.
                _simulatedRpm = base_rpm;
            }

            // Outside power mode with the gearbox on, the PWM follows netThrottle, so the thrust
            // cut at a gear top also returns the throttle output to neutral.
            double activeThrottle = (_config.VirtualGearboxEnabled && !GearPowerMode) ? netThrottle : Math.Max(0.0, finalInput);

            // Empuje base
            int center = _config.BuggyCalibration.ThrottleNeutral;
            int forward = _config.BuggyCalibration.ThrottleMax;
            int reverse = _config.BuggyCalibration.ThrottleMin;
            
            // Endpoints are swapped when calibrated backwards, so forward is always the larger
            // value.
            if (forward < reverse) { int t = reverse; reverse = forward; forward = t; } // Prevención PWM

            int finalPwm;
            // Forward scales toward the max endpoint, for example centre 992, max 1811 and
            // throttle 0.5 give 992 + 409 = 1401. Reverse scales toward the min endpoint, so −0.5
            // with min 172 gives 992 − 410 = 582.
            if (finalInput > 0) finalPwm = center + (int)(activeThrottle * (forward - center));
            else if (finalInput < 0) finalPwm = center + (int)(finalInput * (center - reverse));
            else finalPwm = center;

            // The output always stays inside the 172..1811 range whatever the calibration values
            // are.
            finalPwm = Math.Clamp(finalPwm, PwmMinValue, PwmMaxValue);
            _lastThrottlePwm = finalPwm;

            return finalPwm;
        }

        private void OnGearChanged()
        {
        }

        // --- Motor de Cambios Virtual (8000-RPM Progressive Transmission) ---
        
        private const int GearCount = 6;

        /// <summary>
        /// Top speed per gear, indexed by gear number. It caps speed, sets where thrust fades, and
        /// sets the RPM sweep of each gear.
        /// </summary>
        private readonly double[] _gearTopSpeeds = new double[] 
        { 
            0.0,   // 0 (sin uso)
            100.0, // 1
            150.0, // 2 
            185.0, // 3 
            215.0, // 4 
            240.0, // 5 
            260.0  // 6 
        };

        /// <summary>
        /// Thrust multiplier per gear, indexed by gear number. It falls as gears rise, so higher
        /// gears accelerate more slowly.
        /// </summary>
        private readonly double[] _gearForces = new double[] 
        { 
            0.0,   // 0 (sin uso)
            1.0,   // 1 
            0.82,  // 2 
            0.68,  // 3 
            0.56,  // 4 
            0.47,  // 5 
            0.40   // 6 
        };

        private const int PwmMinValue = 172;
        private const int PwmMaxValue = 1811;
        private const int PwmCenter = 992;

        // RPM de presentación para buggys RC 1/10.
        private const double DefaultIdleRpm = 900.0;
        private const double DefaultMaxRpm = 8000.0;
        /// <summary>
        /// Equal to the sixth-gear top speed, and used as the speed scale for RPM when the gearbox
        /// is off.
        /// </summary>
        private const double VMaxKmH = 260.0;

        // Potencia mínima en reversa cuando ReverseMinHalf está activo.
        private const double ReverseMinPowerScale = 0.5;

        // Fracción del techo de la marcha inferior por encima de la cual no se permite reducir.
        private const double GearShiftWindow = 0.95;

        /// <summary>
        /// The JSON packet mirrors the current simulation state plus the caller's inputs and
        /// calibration. Any exception, including a null client, is swallowed so telemetry can't
        /// break the control loop.
        /// </summary>
        public void SendExtendedTelemetry(double steeringInput, double throttleInput, double brakeInput, int steeringPwm, int throttlePwm, int[] auxChannels, bool isConnected, bool isPro)
        {
            try
            {
                // 1. Calcular Aceleración (km/h por segundo)
                DateTime now = DateTime.UtcNow;
                // The gap is floored at 1 ms to avoid dividing by zero. For example, 50 → 52 km/h
                // over 0.1 s gives 20 km/h per second.
                double deltaSeconds = Math.Max(0.001, (now - _lastTelemetrySampleUtc).TotalSeconds);
                double accelEst = (_vSpeed - _lastTelemetrySpeedKmh) / deltaSeconds;
                // The sample is stored before sending, so a failed send still counts as the last
                // sample.
                _lastTelemetrySampleUtc = now;
                _lastTelemetrySpeedKmh = _vSpeed;

                // 2. Estimar valores normalizados para la Nativa UI
                double maxSpeedScale = GetVMaxKmh();
                double speedRatio = maxSpeedScale <= 0 ? 0 : (_vSpeed / maxSpeedScale);
                // Throttle above the current speed fraction is reported as slip, for example
                // throttle 0.9 at ratio 0.4 gives 0.5.
                double wheelSlipImpact = Math.Max(0.0, throttleInput - speedRatio);
                double brakeEst = Math.Max(0.0, brakeInput - throttleInput);

                // 3. Obtener tiempo transcurrido de simulación
                int simTime = (int)_simTimer.Elapsed.TotalSeconds;

                // Extraer canales AUX
                int aux0 = (auxChannels != null && auxChannels.Length > 0) ? auxChannels[0] : PwmCenter;
                // Each aux slot falls back to PwmCenter when the array is null or too short, so
                // missing channels read as neutral.
                int aux1 = (auxChannels != null && auxChannels.Length > 1) ? auxChannels[1] : PwmCenter;
                int aux2 = (auxChannels != null && auxChannels.Length > 2) ? auxChannels[2] : PwmCenter;
                int aux3 = (auxChannels != null && auxChannels.Length > 3) ? auxChannels[3] : PwmCenter;
                int aux4 = (auxChannels != null && auxChannels.Length > 4) ? auxChannels[4] : PwmCenter;
                int aux5 = (auxChannels != null && auxChannels.Length > 5) ? auxChannels[5] : PwmCenter;

                // 4. Construir el Paquete Extendido CS2-like
                var packet = new
                {
                    SpeedKmh = _vSpeed,
                    SpeedMph = _vSpeed * 0.621371,
                    SpeedRatio = speedRatio,
                    Rpms = _simulatedRpm,
                    Gear = _currentGear,
                    Throttle = Math.Max(0.0, _lastNetInput) * 100.0,
                    NfsSteering = steeringInput,
                    UiThrottle = throttleInput,
                    UiBrake = brakeInput,
                    Gforce = _lastNetInput,
                    CaminoThrottle = throttlePwm,
                    CaminoSteering = steeringPwm,
                    CaminoAux0 = aux0,
                    CaminoAux1 = aux1,
                    CaminoAux2 = aux2,
                    CaminoAux3 = aux3,
                    CaminoAux4 = aux4,
                    CaminoAux5 = aux5,
                    MaxInputStrength = _config.CurrentInputProfile.MaxPowerPercentage,
                    IsGearboxEnabled = _config.VirtualGearboxEnabled,
                    IsConnected = isConnected,
                    IsPro = isPro,
                    RawAccelerationEstimate = accelEst,
                    BrakingEstimate = brakeEst,
                    WheelSlipImpact = wheelSlipImpact,
                    SimTime = simTime,
                    ActiveInputProfileName = _config.CurrentInputProfile.Name,
                    ActiveBuggyProfileName = _config.CurrentBuggyProfile.Name,
                    CalSteeringCenter = _config.BuggyCalibration.SteeringCenter,
                    CalSteeringMinLeft = _config.BuggyCalibration.SteeringMinLeft,
                    CalSteeringMaxRight = _config.BuggyCalibration.SteeringMaxRight,
                    CalThrottleNeutral = _config.BuggyCalibration.ThrottleNeutral,
                    CalThrottleMin = _config.BuggyCalibration.ThrottleMin,
                    CalThrottleMax = _config.BuggyCalibration.ThrottleMax,
                    SteeringTrim = _config.CurrentInputProfile.SteeringAxis.Trim,
                    SteeringExpo = _config.CurrentInputProfile.SteeringAxis.Expo,
                    ThrottleExpo = _config.CurrentInputProfile.ThrottleAxis.Expo,
                    BrakeExpo = _config.CurrentInputProfile.BrakeAxis.Expo,
                    ThrottleDeadzone = _config.CurrentInputProfile.ThrottleAxis.DeadZone,
                    BrakeDeadzone = _config.CurrentInputProfile.BrakeAxis.DeadZone
                };

                string json = JsonConvert.SerializeObject(packet);
                byte[] data = Encoding.UTF8.GetBytes(json);
                // Sent on every call regardless of the simulated-DR2 setting.
                _extendedUdpClient.Send(data, data.Length, _config.SimHubIp, _config.SimHubUdpPort);

                // Paquete DR2 simulado: solo si hay telemetría simulada activa y ningún juego
                // enviando datos reales (prioridad al real).
                if (_config.SimulatedSimHubEnabled && !IsExternalTelemetryActive)
                {
                    // Surge turns km/h per second into m/s² and multiplies it by the configured
                    // gain. Sway is steering scaled by speed up to 80 km/h, for example steering
                    // 0.5 at 40 km/h gives 0.25 × gain. Orientation angles are sent as zero.
                    var sim = BuildDr2Frame(_vSpeed, _simulatedRpm, DefaultMaxRpm, _currentGear.ToString(),
                        throttleInput, brakeInput, steeringInput,
                        accelEst / 3.6 * _config.SimSurgeGain,               // km/h/s → m/s por G×
                        steeringInput * Math.Min(_vSpeed, 80.0) / 80.0 * _config.SimSwayGain, // balanceo sigue al volante (máx en curva, parado se endereza)
                        0, 0, 0, radians: true, heave: 0);
                    var simData = Dr2PacketBuilder.Build(sim);
                    _extendedUdpClient.Send(simData, simData.Length, _config.SimHubIp, _config.SimHubUdpPort);
                }
            }
            catch { }
        }

        /// <summary>
        /// Envía un frame completo de movimiento simulado (DR2) reproduciendo datos
        /// grabados de una carrera real. Marca la telemetría externa como activa, con lo que
        /// se suspende el paquete DR2 simulado de SendExtendedTelemetry.
        /// </summary>
        public void SendDebugSimulationFrame(SimHubDebugFrame frame)
        {
            // With no client or no frame, nothing is sent and the external timestamp is not
            // refreshed.
            if (_extendedUdpClient == null || frame == null) return;
            // The timestamp is set before sending, so the simulated DR2 stream pauses even if this
            // send fails.
            _lastExternalDr2Packet = DateTime.UtcNow;
            try
            {
                var fields = BuildDr2Frame(frame.SpeedKmh, frame.Rpms, frame.MaxRpm, frame.Gear,
                    frame.Throttle, frame.Brake, frame.SteeringInput,
                    frame.AccelerationSurge, frame.AccelerationSway,
                    frame.OrientationPitch, frame.OrientationRoll, frame.OrientationYawWorld,
                    radians: frame.SendAsRadians, heave: frame.AccelerationHeave);
                var data = Dr2PacketBuilder.Build(fields);
                _extendedUdpClient.Send(data, data.Length, _config.SimHubIp, _config.SimHubUdpPort);
            }
            catch { }
        }

        // Armado COMÚN de los campos DR2 para las dos rutas de motion. `heave` se traduce en
        // recorrido de suspensión, repartido igual en los 4 corners.
        private Dr2TelemetryState BuildDr2Frame(
            double speedKmh, double rpms, double maxRpm, string gear,
            double throttle, double brake, double steering,
            double surge, double sway,
            double pitchDeg, double rollDeg, double yawDeg,
            bool radians, double heave = 0)
        {
            // Time comes from the shared simulation stopwatch, so total and lap time both count up
            // from service creation.
            float totalTime = (float)_simTimer.Elapsed.TotalSeconds;
            float speedMS = (float)(speedKmh / 3.6);
            // Only yaw is converted when the frame is in degrees; yaw then gives the forward (cos,
            // sin) and left (−sin, cos) unit vectors in the horizontal X/Z plane.
            double yawRad = radians ? yawDeg : (yawDeg * Math.PI / 180.0);
            float forwardX = (float)Math.Cos(yawRad);
            float forwardZ = (float)Math.Sin(yawRad);
            float leftX = -(float)Math.Sin(yawRad);
            float leftZ = (float)Math.Cos(yawRad);

            // Heave is scaled by 0.08 and written as the same position and velocity on all four
            // corners.
            float suspHeight = (float)(heave * 0.08);

            // Speed is in m/s and also drives every wheel. G-forces are m/s² divided by 9.81, and
            // RPM fields are divided by 10, so max RPM below 1000 is raised to 1000 first.
            return new Dr2TelemetryState
            {
                SuspPosRL = suspHeight, SuspPosRR = suspHeight, SuspPosFL = suspHeight, SuspPosFR = suspHeight,
                SuspVelRL = suspHeight, SuspVelRR = suspHeight, SuspVelFL = suspHeight, SuspVelFR = suspHeight,
                TotalTime = totalTime, LapTime = totalTime,
                TotalDistance = 0.5f, Speed = speedMS,
                VelocityX = speedMS * forwardX, VelocityY = 0f, VelocityZ = speedMS * forwardZ,
                ForwardDirX = forwardX, ForwardDirY = 0f, ForwardDirZ = forwardZ,
                LeftDirX = leftX, LeftDirY = 0f, LeftDirZ = leftZ,
                WheelSpeedRL = speedMS, WheelSpeedRR = speedMS, WheelSpeedFL = speedMS, WheelSpeedFR = speedMS,
                Throttle = (float)Math.Max(0, Math.Min(1, throttle)),
                Steering = (float)Math.Max(-1, Math.Min(1, steering)),
                Brake = (float)Math.Max(0, Math.Min(1, brake)),
                Clutch = 0f, Gear = GearToDr2(gear, 1),
                GForceLateral = (float)(sway / 9.81), GForceLongitudinal = (float)(surge / 9.81),
                CurrentLap = 1f,
                EngineRateScaled = (float)(rpms / 10.0),
                CarPos = 1f, MaxRpmScaled = (float)(Math.Max(1000, maxRpm) / 10.0), IdleRpmScaled = 90f,
                MaxGears = GearCount
            };
        }

        // Gear del paquete debug → entero del campo DR2. Vacío = fallback, "N" = 0, "R" = -1.
        private static int GearToDr2(string gear, int fallback)
        {
            // For example "3" gives 3. Any text that isn't N, R or an integer, such as "x", gives
            // the fallback.
            if (string.IsNullOrEmpty(gear)) return fallback;
            if (gear == "N") return 0;
            if (gear == "R") return -1;
            return int.TryParse(gear, out int g) ? g : fallback;
        }

        /// <summary>
        /// Sends a preview packet with the same field names as the live packet, but built from
        /// caller values and fixed neutral calibration at PwmCenter ± 700. It does not touch the
        /// simulation state.
        /// </summary>
        public void SendDebugSimulationTelemetry(double speedKmh, double accelEstKmhPerS, double brakeEst, double steeringInput, double wheelSlipImpact, int rpm = 0, int gear = 1)
        {
            if (_extendedUdpClient == null) return;

            try
            {
                double maxSpeedScale = GetVMaxKmh();
                double speedRatio = maxSpeedScale <= 0 ? 0.0 : speedKmh / maxSpeedScale;
                int simTime = (int)_simTimer.Elapsed.TotalSeconds;

                // For example, 25 km/h per second with brake 0.2 gives Throttle 125, UiThrottle
                // 0.5 and Gforce 0.3. Steering 0.5 gives 992 + 350 = 1342.
                var packet = new
                {
                    IsDebugPreview = true,
                    SpeedKmh = speedKmh,
                    SpeedMph = speedKmh * 0.621371,
                    SpeedRatio = speedRatio,
                    Rpms = rpm,
                    Gear = gear,
                    Throttle = Math.Max(0, accelEstKmhPerS) * 5.0,
                    NfsSteering = steeringInput,
                    UiThrottle = Math.Max(0, accelEstKmhPerS / 50.0),
                    UiBrake = brakeEst,
                    Gforce = Math.Max(-1, Math.Min(1, (accelEstKmhPerS / 50.0) - brakeEst)),
                    CaminoThrottle = PwmCenter,
                    CaminoSteering = PwmCenter + (int)(steeringInput * 700),
                    CaminoAux0 = PwmCenter,
                    CaminoAux1 = PwmCenter,
                    CaminoAux2 = PwmCenter,
                    CaminoAux3 = PwmCenter,
                    CaminoAux4 = PwmCenter,
                    CaminoAux5 = PwmCenter,
                    MaxInputStrength = 100,
                    IsGearboxEnabled = false,
                    IsConnected = false,
                    IsLive = true,
                    RawAccelerationEstimate = accelEstKmhPerS,
                    BrakingEstimate = brakeEst,
                    WheelSlipImpact = wheelSlipImpact,
                    SimTime = simTime,
                    ActiveInputProfileName = "Debug Preview",
                    ActiveBuggyProfileName = "Debug Preview",
                    CalSteeringCenter = PwmCenter,
                    CalSteeringMinLeft = PwmCenter - 700,
                    CalSteeringMaxRight = PwmCenter + 700,
                    CalThrottleNeutral = PwmCenter,
                    CalThrottleMin = PwmCenter - 700,
                    CalThrottleMax = PwmCenter + 700,
                    SteeringTrim = 0.0,
                    SteeringExpo = 0.0,
                    ThrottleExpo = 0.0,
                    BrakeExpo = 0.0,
                    ThrottleDeadzone = 0.0,
                    BrakeDeadzone = 0.0
                };

                string json = JsonConvert.SerializeObject(packet);
                byte[] dat = Encoding.UTF8.GetBytes(json);
                _extendedUdpClient.Send(dat, dat.Length, _config.SimHubIp, _config.SimHubUdpPort);
            }
            catch { }
        }
    }
}
