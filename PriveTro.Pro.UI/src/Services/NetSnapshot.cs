namespace PriveTro.Pro.UI.Services;

/// <summary>
/// Snapshot of one adapter's IPv4 config. <see cref="Adapter"/> is the interface
/// the snapshot was taken from.
/// </summary>
public sealed class NetSnapshot
{
    public string Adapter = "";
    /// <summary>
    /// When Dhcp is true, the static Ip, Mask and Gateway fields may stay null.
    /// </summary>
    public bool Dhcp = true;
    public string? Ip;
    public string? Mask;
    public string? Gateway;
    public string[] Dns = [];
}
