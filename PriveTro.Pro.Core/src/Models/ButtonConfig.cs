namespace PriveTro.Pro.Core.Models
{
    /// <summary>
    /// Represents a button configuration with device and button index.
    /// </summary>
    public class ButtonConfig
    {
        public string DeviceGuid { get; set; } = string.Empty;
        /// <summary>
        /// -1 means no button is assigned, which is why IsValid requires an index of 0 or more.
        /// </summary>
        public int ButtonIndex { get; set; } = -1;

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(DeviceGuid) && ButtonIndex >= 0;
        }
    }
}
