/*
 * Finds an RP2040 mounted as a UF2 boot drive, gets a firmware image, copies it onto the drive,
 * then watches serial ports to detect the rebooted device. FlashAsync snapshots the COM ports,
 * polls FindBootDrive, and then calls DownloadUf2. DownloadUf2 uses a file next to the executable
 * if one exists, and otherwise downloads the image into a temp file. Progress messages go through
 * the caller's callback. Each failure returns false with the same manual-flash message, while
 * success returns the new port name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PriveTro.Pro.Core.Services;

/// <summary>
/// Flashes the PriveTro firmware (UART Bridge) to the RP2040 via the UF2 bootloader.
/// The RP2040 appears as a removable drive (RPI-RP2) in BOOTSEL mode. Flashing is done by
/// copying the .uf2 file (local or downloaded) to that drive — the RP2040 then flashes itself and
/// reboots.
/// </summary>
public class Rp2040FlashService
{
    private const string Uf2FileName = "uart_bridge.uf2";
    private const string DefaultUf2Url = "https://cysara.com/static/uart_bridge.uf2";

    /// <summary>
    /// Distinct drops repeated names, so the before/after Except comparison works on unique port
    /// names.
    /// </summary>
    public List<string> CurrentComPorts() => SerialPort.GetPortNames().Distinct().ToList();

    /// <summary>
    /// Returns the root of the first ready removable drive that has the boot volume label or an
    /// INFO_UF2.TXT file, or null if no drive matches.
    /// </summary>
    public string? FindBootDrive()
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            // A drive that throws while being queried is skipped instead of aborting the scan.
            try
            {
                if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                var root = d.RootDirectory.FullName;
                if (string.Equals(d.VolumeLabel, "RPI-RP2", StringComparison.OrdinalIgnoreCase))
                    return root;
                if (File.Exists(Path.Combine(root, "INFO_UF2.TXT")))
                    return root;
            }
            catch { }
        }
        return null;
    }

    public async Task<(bool ok, string message)> FlashAsync(Action<string> progress, CancellationToken ct = default)
    {
        void Report(string msg) => progress?.Invoke(msg);

        // Taken before flashing so that a port appearing after the reboot can be recognised as the
        // device.
        var before = CurrentComPorts();
        Report("Looking for the RP2040 in BOOTSEL mode...");

        string? bootDrive = null;
        // Polls up to 20 times at 500 ms, giving the user about 10 seconds to enter BOOTSEL mode.
        for (int i = 0; i < 20 && bootDrive == null; i++)
        {
            bootDrive = FindBootDrive();
            // Cancelling ct makes Task.Delay throw, so cancellation leaves FlashAsync as an
            // exception instead of a result tuple.
            if (bootDrive == null) await Task.Delay(500, ct);
        }

        if (bootDrive == null)
        {
            Report("No RP2040 in BOOTSEL mode found.");
            return (false, "Download the firmware below and flash it manually.");
        }

        Report($"RP2040 found: {bootDrive } ");

        var uf2 = await DownloadUf2(Report, ct);
        if (uf2 == null) return (false, "Download the firmware below and flash it manually.");

        try
        {
            // Passing true overwrites any file of the same name already on the drive.
            File.Copy(uf2, Path.Combine(bootDrive, Uf2FileName), true);
            Report("Firmware copied! Flashing in progress...");
        }
        catch (Exception ex)
        {
            Report($"Copy failed: {ex.Message}");
            return (false, "Download the firmware below and flash it manually.");
        }
        finally
        {
            // A downloaded temp file is not kept; the local firmware file is.
            if (uf2 != Path.Combine(AppContext.BaseDirectory, Uf2FileName)) try { File.Delete(uf2); } catch { }
        }

        Report("Waiting for the device reboot...");
        // Waits up to 30 × 700 ms, about 21 seconds, for a new serial port.
        for (int i = 0; i < 30; i++)
        {
            await Task.Delay(700, ct);
            var after = CurrentComPorts();
            // For example, before {COM3} and after {COM3, COM7} gives [COM7], and COM7 becomes the
            // success message.
            var added = after.Except(before).ToList();
            if (added.Count > 0)
            {
                Report($"Device reappeared as {added[0]}");
                return (true, added[0]);
            }
        }

        Report("Flashing complete (check the COM port manually).");
        return (false, "Download the firmware below and flash it manually.");
    }

    private async Task<string?> DownloadUf2(Action<string> progress, CancellationToken ct)
    {

        // The local file takes priority, and the finally block in FlashAsync leaves this path
        // undeleted.
        var localPath = Path.Combine(AppContext.BaseDirectory, Uf2FileName);
        if (File.Exists(localPath))
        {
            progress("Using local UF2 file...");
            return localPath;
        }

        try
        {
            progress("Downloading UF2 from cysara.com...");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // The whole image is held in memory before it is written, under a 60-second timeout.
            var bytes = await http.GetByteArrayAsync(DefaultUf2Url, ct);
            // Creates an empty temp file, which FlashAsync deletes after the copy attempt.
            var tmp = Path.GetTempFileName();
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            progress("UF2 downloaded.");
            return tmp;
        }
        catch (Exception ex)
        {
            // Any error, including cancellation, is reported and yields null, which FlashAsync
            // treats as failure.
            progress("Download error: " + ex.Message);
            return null;
        }
    }
}
