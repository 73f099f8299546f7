namespace PriveTro.Pro.Core.Models
{
    /// <summary>
    /// Configuration for a camera servo that supports continuous rotation mode.
    /// Allows tilt control while mid-flight via hotkeys.
    /// </summary>
    public class CameraServoConfig
    {
        public bool Enabled { get; set; } = false;
        public int Channel { get; set; } = 6; // Default AUX2
        public int RestUs { get; set; } = 1500; // Center/neutral position
        public int LeftUs { get; set; } = 1100; // Tilt left limit
        public int RightUs { get; set; } = 1900; // Tilt right limit
        /// <summary>
        /// The time to sweep the full LeftUs..RightUs span, which is 800 us with the defaults.
        /// </summary>
        public double TravelSeconds { get; set; } = 0.8; // Time to travel from left to right
        public int FollowSteeringPercent { get; set; } = 0; // 0-100% of steering for narrowing mode
        public ButtonConfig LeftButton { get; set; } = new ButtonConfig();
        public ButtonConfig RightButton { get; set; } = new ButtonConfig();
    }
}
