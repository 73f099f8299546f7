/*
 * A plain settings holder for one buggy profile: a name, notes, calibration, the steering,
 * throttle and brake axes, six auxiliary axes, shift buttons, device strings, a virtual gearbox
 * flag and a power percentage. Every object-valued member starts with its own new instance. This
 * means a freshly built profile can be read without null checks on those members.
 */
namespace PriveTro.Pro.Core.Models
{
    public class BuggyProfile
    {
        private string _name = AppLabels.Defaults.DefaultBuggyProfileName();
        private string _notes = string.Empty;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Notes
        {
            get { return _notes; }
            set { _notes = value; }
        }

        public BuggyCalibrationConfig BuggyCalibration { get; set; } = new BuggyCalibrationConfig();
        public AxisConfig SteeringAxis { get; set; } = new AxisConfig();
        public AxisConfig ThrottleAxis { get; set; } = new AxisConfig();
        public AxisConfig BrakeAxis { get; set; } = new AxisConfig();

        /// <summary>
        /// Starts with six entries, each named from AppLabels.Defaults. The setter replaces the
        /// whole array, so its length afterwards is whatever the assigned array has.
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
        /// <summary>
        /// The three device strings have no initializer and start as null, unlike Name (a default
        /// label) and Notes (empty).
        /// </summary>
        public string SteeringDevice { get; set; }
        public string ThrottleDevice { get; set; }
        public string BrakeDevice { get; set; }
        public bool VirtualGearboxEnabled { get; set; } = false;
        /// <summary>
        /// Starts at 100. The setter stores any int it is given.
        /// </summary>
        public int MaxPowerPercentage { get; set; } = 100;
    }
}
