namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Ports and other fixed values that must match PriveTro.Pro.SimHubPlugin.
    /// </summary>
    public static class PriveTroConstants
    {
        /// <summary>Default UDP port the SimHub plugin listens on (Core -> plugin telemetry and settings sync).</summary>
        public const int SimHubPluginUdpPort = 42070;
    }
}
