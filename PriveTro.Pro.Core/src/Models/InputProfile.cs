/*
 * Holds the input mapping and force-feedback tuning of one profile: three main axes, six auxiliary
 * axes, shift and arming buttons, a camera servo, device strings, power limits and FFB values.
 * Every object-valued member starts with a new instance. The one derived value, IsInputCalibrated,
 * depends only on the DeviceGuid of the three main axes.
 */
namespace PriveTro.Pro.Core.Models
{
    public class InputProfile
    {
        private string _name = AppLabels.Defaults.DefaultInputProfileName();

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public AxisConfig SteeringAxis { get; set; } = new AxisConfig();
        public AxisConfig ThrottleAxis { get; set; } = new AxisConfig();
        public AxisConfig BrakeAxis { get; set; } = new AxisConfig();

        /// <summary>
        /// Six entries named from AppLabels.Defaults by default. Assigning a new array replaces
        /// them and can change the count.
        /// </summary>
        public AxisConfig[] AuxiliaryAxes { get; set; } = new AxisConfig[]
        {
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis1Name() },
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis2Name() },
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis3Name() },
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis4Name() },
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis5Name() },
            new AxisConfig { Name = AppLabels.Defaults.AuxiliaryAxis6Name() }
        };

        public ButtonConfig ShiftUpButton { get; set; } = new ButtonConfig();
        public ButtonConfig ShiftDownButton { get; set; } = new ButtonConfig();
        public ButtonConfig ArmingButton { get; set; } = new ButtonConfig();

        public CameraServoConfig CameraServo { get; set; } = new CameraServoConfig();

        public string SteeringDevice { get; set; }
        public string ThrottleDevice { get; set; }
        public string BrakeDevice { get; set; }

        public bool VirtualGearboxEnabled { get; set; } = false;
        public bool GearPowerLimitEnabled { get; set; } = false;
        public int MaxPowerPercentage { get; set; } = 100;

        public double SimulatedPowerFactor { get; set; } = 1.8;

        /// <summary>
        /// Neither spring value has an initializer, so both start at 0.0.
        /// </summary>
        public double SteeringSpringStrength { get; set; }

        public double SteeringSpringSpeedFactor { get; set; }

        public double FfbEndStopStrength { get; set; } = 0.5;

        public double SteeringAngleDegrees { get; set; } = 900.0;

        public bool RealFfbEnabled { get; set; }

        public double RealFfbGain { get; set; } = 1.0;
        public double RealFfbDeadzone { get; set; } = 0.02;

        public bool FfbMatrixEnabled { get; set; } = true;

        public double FfbDriftLighten { get; set; } = 0.5;

        public double FfbWheelieUnload { get; set; } = 0.1;

        /// <summary>
        /// True only when steering, throttle and brake each have a non-empty DeviceGuid. Auxiliary
        /// axes and the three device strings are not checked. For example, if steering and throttle
        /// are bound but BrakeAxis.DeviceGuid is empty, the result is false. If one of the three
        /// axes is set to null, reading this throws a NullReferenceException.
        /// </summary>
        public bool IsInputCalibrated =>
            !string.IsNullOrEmpty(SteeringAxis.DeviceGuid) &&
            !string.IsNullOrEmpty(ThrottleAxis.DeviceGuid) &&
            !string.IsNullOrEmpty(BrakeAxis.DeviceGuid);

        // --- Settings carried by profile export/import (ProfileExchange) ---
        public List<ButtonConfig> Buttons { get; set; } = new List<ButtonConfig>();
        /// <summary>
        /// FfbEnabled starts true. The FFB doubles below with no initializer start at 0.0, and
        /// FfbClamp starts at 1.0.
        /// </summary>
        public bool FfbEnabled { get; set; } = true;
        public double FfbBaselineForce { get; set; }
        /// <summary>
        /// An int that starts at 0. This class assigns no meaning to particular values.
        /// </summary>
        public int FfbBaselineDirection { get; set; }
        public double FfbCenterDamper { get; set; }
        public double FfbSprings { get; set; }
        public double FfbTraction { get; set; }
        public double FfbStreamFriction { get; set; }
        public double FfbStatic { get; set; }
        public double FfbClamp { get; set; } = 1.0;
        public bool FfbMoza { get; set; }
        /// <summary>
        /// HbrMaxOutput and HbrCurveExponent start at 1.0. HbrEnabled and HbrInvert start false.
        /// </summary>
        public bool HbrEnabled { get; set; }
        public double HbrMaxOutput { get; set; } = 1.0;
        public double HbrCurveExponent { get; set; } = 1.0;
        public bool HbrInvert { get; set; }
    }
}
