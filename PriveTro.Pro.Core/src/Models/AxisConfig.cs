namespace PriveTro.Pro.Core.Models
{
    public class AxisConfig
    {
        public string Name { get; set; } = string.Empty;
        public string DeviceGuid { get; set; } = string.Empty;
        public string AxisName { get; set; } = string.Empty;
        public int Min { get; set; } = 0;
        /// <summary>
        /// The default range 0..65535 has 32767 as its integer midpoint, which is the default
        /// Center.
        /// </summary>
        public int Max { get; set; } = 65535;
        public int Center { get; set; } = 32767;
        public bool Invert { get; set; } = false;
        public AxisType AxisType { get; set; } = AxisType.Standard;
        public bool IsUpper { get; set; } = true; // Detectarea dacă valoarea trebuie inversată (0 apăsat = 100% viteză înainte)

        // Servo Profile Parameters
        public double Expo { get; set; } = 0.0; // Exponential curve adjustment: -100 to +100
        public double DeadZone { get; set; } = 0.0; // Dead zone around center: 0 to 30 (percent)
        public double Trim { get; set; } = 0.0; // Fine center trim: -20 to +20 (pulse points)

        // Verifică dacă configurarea este validă
        public bool IsValid()
        {
            // Only device and axis are checked; Min, Max, Center and the profile values are not
            // range-checked here.
            return !string.IsNullOrEmpty(DeviceGuid) && !string.IsNullOrEmpty(AxisName);
        }
    }
}
