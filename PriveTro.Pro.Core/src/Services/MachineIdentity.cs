using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace PriveTro.Pro.Core.Services;

public static class MachineIdentity
{
    // Prefer the machine GUID (stable across NIC changes); fall back to the
    // first active NIC's MAC for machines without it.
    public static string GetStableId() => GetMachineGuidId() ?? GetLegacyNicId();

    /// <summary>
    /// Walks up, non-loopback adapters ordered by IPv4 interface index and takes the first one with
    /// an address of at least 6 bytes; otherwise it falls back to the upper-cased machine name.
    /// </summary>
    public static string GetLegacyNicId()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.GetIPProperties().GetIPv4Properties()?.Index ?? int.MaxValue))
            {
                var bytes = nic.GetPhysicalAddress()?.GetAddressBytes();
                if (bytes != null && bytes.Length >= 6)
                    return string.Join(parameters.ik.d(), bytes.Select(b => b.ToString(parameters.ik.fJ())));
            }
        }
        catch { }
        // The result depends on which adapters are up, so it can change between runs; that is why
        // the machine GUID is tried first.
        return Environment.MachineName?.ToUpperInvariant() ?? parameters.ik.Ct();
    }

    // Server-signed licenses bind the machine at signing time, so MachineId-based
    // runtime matching is skipped for them.
    public static bool Matches(string? storedMachineId, bool licenseIsServerSigned)
    {
        // A license without a stored machine id never matches, even when it is server-signed.
        if (string.IsNullOrEmpty(storedMachineId)) return false;
        if (licenseIsServerSigned) return true;
        // Both current identifiers are accepted so a license stored under the NIC-based id still
        // matches after the GUID becomes available.
        return storedMachineId == GetStableId() || storedMachineId == GetLegacyNicId();
    }

    // One MachineGuid per OS install.
    static string? GetMachineGuidId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(parameters.ik.CU());
            if (key?.GetValue(parameters.ik.Cu()) is string guid && !string.IsNullOrWhiteSpace(guid))
                return guid.Trim().ToUpperInvariant();
        }
        catch { }
        return null;
    }
}
