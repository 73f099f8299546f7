using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.UI.Services;

/// <summary>
/// Wi-Fi workaround for ELRS receivers that hand out no DHCP address. For the time of one bind,
/// the PC's Wi-Fi adapter gets the fixed address 10.0.0.2, the bind phrase is sent to the receiver,
/// and the adapter's previous IPv4 setting is restored. Changing the adapter needs administrator
/// rights, so <see cref="RunFix"/> starts this program again elevated with
/// <c>--elrs-pair-elevated</c> and <see cref="RunElevated"/> does the work. Uses Windows' own
/// netsh command.
/// </summary>
public static class ElrsNetworkFix
{
    private const string FixAddress = "10.0.0.2";
    private const string FixMask = "255.255.255.0";

    /// <summary>The SSID of the Wi-Fi the PC is joined to, or null when it is on none.</summary>
    public static string? CurrentWifiSsid()
    {
        foreach (var line in Netsh("wlan show interfaces").Output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            // The exact "SSID" name skips the BSSID line.
            if (colon > 0 && line[..colon].Trim() == "SSID")
            {
                var ssid = line[(colon + 1)..].Trim();
                return ssid.Length == 0 ? null : ssid;
            }
        }
        return null;
    }

    /// <summary>
    /// The name of a connected Wi-Fi adapter that got no usable IPv4 address (none, or a
    /// 169.254.x.x auto address), or null when every connected Wi-Fi has one.
    /// </summary>
    public static string? NeedsFixAdapter()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 || nic.OperationalStatus != OperationalStatus.Up)
                continue;
            var hasAddress = nic.GetIPProperties().UnicastAddresses.Any(a =>
                a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254."));
            if (!hasAddress) return nic.Name;
        }
        return null;
    }

    /// <summary>
    /// Runs the fix in an elevated copy of this program (Windows administrator prompt) and waits
    /// for it. The helper reports success by its exit code and its log through a result file.
    /// </summary>
    public static (bool ok, string message) RunFix(string phrase, string adapter)
    {
        var resultFile = Path.Combine(Path.GetTempPath(), $"privetro-elrs-fix-{Guid.NewGuid():N}.txt");
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        psi.ArgumentList.Add("--elrs-pair-elevated");
        psi.ArgumentList.Add(adapter);
        psi.ArgumentList.Add(phrase);
        psi.ArgumentList.Add(resultFile);
        try
        {
            using var helper = Process.Start(psi)!;
            helper.WaitForExit();
            var message = File.Exists(resultFile)
                ? File.ReadAllText(resultFile)
                : "The administrator helper ended without a result.";
            return (helper.ExitCode == 0, message);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: prompt declined
        {
            return (false, "The Windows administrator prompt was declined; the Wi-Fi was not changed.");
        }
        finally
        {
            File.Delete(resultFile);
        }
    }

    /// <summary>
    /// The elevated side (args: --elrs-pair-elevated, adapter, phrase, result file): sets the fixed
    /// address, sends the phrase, restores the adapter, writes the log to the result file and
    /// exits with 0 on a successful bind.
    /// </summary>
    public static void RunElevated(string[] args)
    {
        string adapter = args[1], phrase = args[2], resultFile = args[3];
        var log = new StringBuilder();
        var ok = false;
        var before = Snapshot(adapter);
        try
        {
            var set = Netsh($"interface ipv4 set address name=\"{adapter}\" source=static address={FixAddress} mask={FixMask}");
            if (set.ExitCode != 0)
            {
                log.AppendLine($"Could not set {FixAddress} on '{adapter}': {set.Output.Trim()}");
            }
            else
            {
                log.AppendLine($"'{adapter}' set to {FixAddress} for the bind.");
                string pairLog;
                (ok, pairLog) = new ElrsPairingService().ApplyAsync(phrase).GetAwaiter().GetResult();
                log.Append(pairLog);
            }
        }
        finally
        {
            var restore = Restore(before);
            log.AppendLine(restore.ExitCode == 0
                ? $"'{adapter}' restored to its previous setting."
                : $"Restoring '{adapter}' failed, set it back in the Windows network settings: {restore.Output.Trim()}");
            File.WriteAllText(resultFile, log.ToString());
        }
        Environment.ExitCode = ok ? 0 : 1;
    }

    private static NetSnapshot Snapshot(string adapter)
    {
        var snapshot = new NetSnapshot { Adapter = adapter };
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == adapter);
        if (nic == null) return snapshot;

        var props = nic.GetIPProperties();
        snapshot.Dhcp = props.GetIPv4Properties()?.IsDhcpEnabled ?? true;
        var address = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        snapshot.Ip = address?.Address.ToString();
        snapshot.Mask = address?.IPv4Mask.ToString();
        snapshot.Gateway = props.GatewayAddresses
            .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        return snapshot;
    }

    private static (int ExitCode, string Output) Restore(NetSnapshot s)
    {
        if (s.Dhcp || s.Ip == null)
            return Netsh($"interface ipv4 set address name=\"{s.Adapter}\" source=dhcp");
        var gateway = s.Gateway == null ? "" : $" gateway={s.Gateway}";
        return Netsh($"interface ipv4 set address name=\"{s.Adapter}\" source=static address={s.Ip} mask={s.Mask}{gateway}");
    }

    private static (int ExitCode, string Output) Netsh(string arguments)
    {
        var psi = new ProcessStartInfo("netsh", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using var netsh = Process.Start(psi)!;
        var output = netsh.StandardOutput.ReadToEnd();
        netsh.WaitForExit();
        return (netsh.ExitCode, output);
    }
}
