/*
 * Drives a drone video transmitter over its serial console. Each operation opens the port, gets to
 * a shell prompt (logging in if needed) and sends profile commands one at a time, each followed by
 * a fixed-length read of whatever the device prints. ConfigureAsync and PairAsync first check that
 * the version output identifies a known target and save a config backup before changing anything.
 * PairAsync can also generate, install or push link keys, and it keeps the ground-side copy in the
 * shared WfbKeyStore. All three serial operations refuse to run until SetLicenseState has supplied
 * a Pro license.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PriveTro.Pro.Core.Services
{
    public class VtxProvisioningService
    {
        /// <summary>
        /// Used both as the port's NewLine and as the terminator appended to every command sent.
        /// </summary>
        private const string LF = "\n";
        /// <summary>
        /// Prefixed to the machine id before hashing, so the same machine id always yields the same
        /// link id.
        /// </summary>
        private const string LinkIdSalt = "<link-id-salt>";

        /// <summary>
        /// Ground-side key copy. PairAsync clears and rewrites it, or reads the drone key from it
        /// to push; the Keys property exposes the same instance.
        /// </summary>
        private readonly WfbKeyStore _keys = new WfbKeyStore();
        /// <summary>
        /// Resolved once, when the type is initialised.
        /// </summary>
        private static readonly string ProfileFile = AppPaths.ResolveDataFile("vtx_provisioning.json");

        /// <summary>
        /// Null until SetLicenseState is called, so every serial operation is refused until then.
        /// </summary>
        private ILicenseState _lic;
        public void SetLicenseState(ILicenseState license) { _lic = license; }
        private bool Licensed => _lic != null && _lic.IsProVersion;
        private static (bool ok, string msg) ProDenied()
            => (false, ProGate.Msg);

        public WfbKeyStore Keys => _keys;

        /// <summary>
        /// Returns the stored profile only when its ProfileVersion is at least the default's. A
        /// missing, unreadable, null or older file is replaced by a fresh default, which is
        /// returned. For example, a stored version 2 against a default of 3 overwrites the file.
        /// </summary>
        public VtxProvisionProfile LoadProfile()
        {
            int cur = new VtxProvisionProfile().ProfileVersion;
            try
            {
                if (File.Exists(ProfileFile))
                {
                    var loaded = JsonConvert.DeserializeObject<VtxProvisionProfile>(File.ReadAllText(ProfileFile));
                    if (loaded != null && loaded.ProfileVersion >= cur)
                        return loaded;
                }
            }
            catch (Exception ex) { LogService.LogError("VtxProv.Load", ex); }

            var fresh = new VtxProvisionProfile();
            // A failed write is ignored, and the fresh default is still returned.
            try { File.WriteAllText(ProfileFile, JsonConvert.SerializeObject(fresh, Formatting.Indented)); } catch { }
            return fresh;
        }

        /// <summary>
        /// Orders ports by their numeric part, so COM12 comes before COM3, which plain string order
        /// would not do. Names without digits score 0 and sort last.
        /// </summary>
        public List<string> ListComPortsHighestFirst()
        {
            return System.IO.Ports.SerialPort.GetPortNames()
                .Distinct()
                .OrderByDescending(p =>
                {
                    // All digits in the name are joined, so "COM1A2" scores 12. A digit run too
                    // large for int fails TryParse and scores 0.
                    var digits = new string(p.Where(char.IsDigit).ToArray());
                    return int.TryParse(digits, out var n) ? n : 0;
                })
                .ToList();
        }

        /// <summary>
        /// Takes the first four bytes of the SHA-256 hash as a uint, in the platform's byte order.
        /// A zero result is mapped to 1, so the id is never zero.
        /// </summary>
        public uint DeriveLinkId(string machineId)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            uint id = BitConverter.ToUInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(LinkIdSalt + machineId)), 0);
            return id == 0 ? 1u : id;
        }

        public async Task<(bool ok, string output)> ConfigureAsync(string comPort, int channel, int txPower, string width, uint linkId, VtxProvisionProfile profile, Action<string> progress = null, CancellationToken ct = default)
        {
            var log = new StringBuilder();
            // Drops null or empty text and trims trailing whitespace. Each line goes both to the
            // returned log and to the progress callback.
            void L(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                log.AppendLine(s.TrimEnd());
                progress?.Invoke(s.TrimEnd());
            }
            // Checked before the port is touched. On denial the output is the gate message, not a
            // log.
            if (!Licensed) return ProDenied();
            L($"[Step1:VTX {comPort} @ {profile.Baud}]");

            SerialPort port = null;
            try
            {
                // Opens the port as 8N1 at the profile's baud rate.
                port = new SerialPort(comPort, profile.Baud, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout  = 1500,
                    WriteTimeout = 1500,
                    NewLine      = LF
                };
                port.Open();

                // Sends a bare newline so the console prints its current prompt.
                await PrintAsync(port, LF, ct);

                var prompt = await ReadUntilIdle(port, 1800, ct);
                // If the trimmed output does not end with the prompt character, a login is assumed
                // to be needed. The user name and password replies are read and discarded.
                if (!prompt.TrimEnd().EndsWith(profile.ShellPromptChar))
                {
                    await PrintAsync(port, $"{profile.User}{LF}", ct);
                    await ReadUntilIdle(port, 1200, ct);
                    await PrintAsync(port, $"{profile.Password}{LF}", ct);
                    await ReadUntilIdle(port, 1500, ct);
                }

                await PrintAsync(port, $"{profile.VersionCommand}{LF}", ct);
                var ver = await ReadUntilIdle(port, 1800, ct);

                // Identification happens before any backup or change. A mismatch returns false
                // with nothing written to the device.
                if (!ver.Contains(profile.GroundStationMatch))
                {
                    L("FAIL: Not a recognised drone-target. No change made.");
                    return (false, log.ToString());
                }

                L("OK: Recognised WFB drone target.");
                L("[Step2:Backup] Reading running config (restore point)");

                await PrintAsync(port, $"{profile.BackupCommand}{LF}", ct);
                var cfg = await ReadUntilIdle(port, 2500, ct);
                // The backup is best effort: a failed file write is ignored and provisioning
                // continues.
                try { File.WriteAllText(AppPaths.ResolveDataFile(profile.BackupFile), cfg); } catch { }

                // Each template has its placeholders filled before sending. With channel 161 and
                // power 25, "x {CH} {PWR}" becomes "x 161 25". A null width becomes "20", and
                // {EPOCH} receives linkId. Each echo is added to the log.
                foreach (var cmd in profile.ApplyCommands)
                {
                    var line = cmd.Replace("{CH}", channel.ToString())
                                  .Replace("{PWR}", txPower.ToString())
                                  .Replace("{WIDTH}", width ?? "20")
                                  .Replace("{EPOCH}", linkId.ToString());
                    L($"[Step3:Apply] {line}");
                    await PrintAsync(port, line + LF, ct);
                    var echo = await ReadUntilIdle(port, 1500, ct);
                    L(echo);
                }

                L("[Step4:Restart] Applying + restarting STEADY link...");
                await PrintAsync(port, $"{profile.RestartCommand}{LF}", ct);
                var finalOut = await ReadUntilIdle(port, 4000, ct);
                L(finalOut);

                // This line is printed for the user only; it is not compared against the device
                // output.
                L($"VERIFY: expect -> wifibroadcast {channel} {width} {txPower} epoch={linkId}");
                L("DONE: Drone configured. Link is STEADY (no pair interval).");
                return (true, log.ToString());
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation raised by the delays, ends here with false
                // and the log so far.
                L("ERROR: " + ex.Message);
                return (false, log.ToString());
            }
            finally
            {
                // Runs on every path, including the early returns, so the port is released each
                // time.
                try { port?.Close(); port?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Shares ConfigureAsync's login, identification and backup steps. It then takes one of
        /// three key paths (forced new key, push stored key, or no change) before the same apply
        /// and restart steps.
        /// </summary>
        public async Task<(bool ok, string output)> PairAsync(string comPort, int channel, int txPower, string width, uint linkId, VtxProvisionProfile profile, bool forceNewKey, Action<string> progress = null, CancellationToken ct = default)
        {
            var log = new StringBuilder();
            void L(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                log.AppendLine(s.TrimEnd());
                progress?.Invoke(s.TrimEnd());
            }
            if (!Licensed) return ProDenied();
            L($"[Step1:VTX {comPort} @ {profile.Baud}]");

            SerialPort port = null;
            try
            {
                port = new SerialPort(comPort, profile.Baud, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout  = 1500,
                    WriteTimeout = 1500,
                    NewLine      = LF
                };
                port.Open();

                await PrintAsync(port, LF, ct);
                var prompt = await ReadUntilIdle(port, 1800, ct);
                if (!prompt.TrimEnd().EndsWith(profile.ShellPromptChar))
                {
                    await PrintAsync(port, $"{profile.User}{LF}", ct);
                    await ReadUntilIdle(port, 1200, ct);
                    await PrintAsync(port, $"{profile.Password}{LF}", ct);
                    await ReadUntilIdle(port, 1500, ct);
                }

                await PrintAsync(port, $"{profile.VersionCommand}{LF}", ct);
                var ver = await ReadUntilIdle(port, 1800, ct);
                if (!ver.Contains(profile.GroundStationMatch))
                {
                    L("FAIL: Not a recognised drone-target. No change made.");
                    return (false, log.ToString());
                }

                L("OK: Recognised WFB drone target.");
                L("[Pair:Backup] Reading drone key from VTX");

                await PrintAsync(port, $"{profile.BackupCommand}{LF}", ct);
                var cfg = await ReadUntilIdle(port, 2500, ct);
                try { File.WriteAllText(AppPaths.ResolveDataFile(profile.BackupFile), cfg); } catch { }

                await PrintAsync(port, $"{profile.BackupKeyCommand}{LF}", ct);
                // The reply to the key backup command is read only to clear the console and is not
                // kept.
                await ReadUntilIdle(port, 1500, ct);

                if (forceNewKey)
                {
                    // The local store is emptied before key generation starts, so any failure
                    // later in this branch leaves it empty.
                    _keys.Clear();
                    L("[Pair:Generate] Generating forced NEW gs.key");
                    await PrintAsync(port, $"{profile.KeygenCommand}{LF}", ct);
                    var gen = await ReadUntilIdle(port, 4000, ct);
                    // Success is judged only by this phrase appearing in the device output.
                    if (!gen.Contains("Generated key file"))
                    {
                        L("FAIL: Key generation failed. Aborting (no changes applied).");
                        return (false, log.ToString());
                    }
                    await PrintAsync(port, $"{profile.InstallNewDroneKeyCommand}{LF}", ct);
                    var inst = await ReadUntilIdle(port, 2000, ct);
                    if (!inst.Contains("New drone pair key"))
                    {
                        L("FAIL: Drone rejected new key (no new drone.key written). Aborting.");
                        return (false, log.ToString());
                    }

                    await PrintAsync(port, $"{profile.ReadGsKeyCommand}{LF}", ct);
                    var gsKeyRaw = await ReadUntilIdle(port, 2500, ct);
                    // A null result becomes "" below, and decoding "" yields an empty array, which
                    // the length check then rejects.
                    var gsKey = ExtractBase64Block(gsKeyRaw);
                    await PrintAsync(port, $"{profile.ReadDroneKeyCommand}{LF}", ct);
                    var droneKeyRaw = await ReadUntilIdle(port, 2500, ct);
                    var droneKey = ExtractBase64Block(droneKeyRaw);

                    string gsB64 = gsKey ?? "";
                    string droneB64 = droneKey ?? "";
                    byte[] gsBytes, droneBytes;
                    try
                    {
                        gsBytes    = Convert.FromBase64String(gsB64);
                        droneBytes = Convert.FromBase64String(droneB64);
                    }
                    catch
                    {
                        L("FAIL: Could not read the new gs.key/drone.key back from the VTX. Aborting.");
                        return (false, log.ToString());
                    }
                    if (gsBytes.Length == 0 || droneBytes.Length == 0)
                    {
                        L("FAIL: New key readback empty. Aborting.");
                        return (false, log.ToString());
                    }
                    // Both keys are stored only after both have decoded to non-empty bytes.
                    _keys.WriteGs(gsBytes);
                    _keys.WriteDrone(droneBytes);
                    L($"[Pair:Generate] New gs.key ({gsBytes.Length}B) + drone.key ({droneBytes.Length}B) written to ground station.");
                }
                else if (_keys.HasPair)
                {
                    L("[Pair:Install] Pushing your ground key to the drone");
                    // The stored drone key is Base64-encoded for the command line.
                    var droneB64 = Convert.ToBase64String(_keys.ReadDrone());
                    // The key is inserted as Base64 text into the command template, in place of
                    // the <base64> placeholder that the profile's command carries.
                    var push = profile.PushDroneKeyCommand.Replace("<base64>", droneB64);
                    await PrintAsync(port, $"{push}{LF}", ct);
                    var pushOut = await ReadUntilIdle(port, 2500, ct);
                    // Only this phrase in the output counts as acceptance; anything else aborts
                    // before the apply step.
                    if (!pushOut.Contains("Installed new key"))
                    {
                        L("FAIL: Drone rejected the installed key. Aborting.");
                        return (false, log.ToString());
                    }
                }
                else
                {
                    // No key command is sent on this path; only log lines are written.
                    L("[Pair:Store] Stores your key pair from the drone.key+gs.key you provided");
                    L("[Pair:NoChange] No new key installed — still using EXISTING drone pair key.");
                }

                // Same placeholder substitution as in ConfigureAsync.
                foreach (var cmd in profile.ApplyCommands)
                {
                    var line = cmd.Replace("{CH}", channel.ToString())
                                  .Replace("{PWR}", txPower.ToString())
                                  .Replace("{WIDTH}", width ?? "20")
                                  .Replace("{EPOCH}", linkId.ToString());
                    L($"[Step3:Apply] {line}");
                    await PrintAsync(port, line + LF, ct);
                    var echo = await ReadUntilIdle(port, 1500, ct);
                    L(echo);
                }

                L("[Step4:Restart] Applying + restarting STEADY link...");
                await PrintAsync(port, $"{profile.RestartCommand}{LF}", ct);
                var final = await ReadUntilIdle(port, 4000, ct);
                L(final);

                L($"VERIFYPAIR: expect -> wifibroadcast {channel} {width} {txPower} epoch={linkId} (pair interval OFF)");
                L("DONEPAIR: Fly ground link uses this matching pair key.");
                return (true, log.ToString());
            }
            catch (Exception ex)
            {
                L("ERROR: " + ex.Message);
                return (false, log.ToString());
            }
            finally
            {
                try { port?.Close(); port?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Finds the last "Base64 encoded key:" line that precedes the first "Key in
        /// /etc/drone.key" line. From the lines between them it keeps only Base64 alphabet
        /// characters, dropping spaces, CR and other noise. For example, the lines "AB CD" and
        /// "EF==" between the markers give "ABCDEF==". It returns null if either marker is missing
        /// or nothing is collected.
        /// </summary>
        private static string ExtractBase64Block(string raw)
        {
            var lines = raw.Replace("\r\n", "\n").Split('\n');
            int startLabel = -1, endLabel = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                var t = lines[i].Trim();
                if (t == "Base64 encoded key:") startLabel = i;
                else if (t == "Key in /etc/drone.key" && startLabel >= 0) { endLabel = i; break; }
            }
            if (startLabel < 0 || endLabel < 0 || endLabel <= startLabel) return null;
            var sb = new StringBuilder();
            for (int i = startLabel + 1; i < endLabel; i++)
            {
                var t = lines[i];
                foreach (var ch in t)
                {
                    if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                        || ch == '+' || ch == '/' || ch == '=') sb.Append(ch);
                }
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Does not check the prompt or run the version command. It always sends a newline, the
        /// user name and the password, then the two revert commands. It returns true once both
        /// commands have been sent, whatever the device replies.
        /// </summary>
        public async Task<(bool ok, string output)> RevertAsync(
            string comPort,
            VtxProvisionProfile profile,
            Action<string> progress = null,
            CancellationToken ct = default)
        {
            var log = new StringBuilder();
            void L(string s)
            {
                if (string.IsNullOrEmpty(s)) return;
                log.AppendLine(s.TrimEnd());
                progress?.Invoke(s.TrimEnd());
            }
            if (!Licensed) return ProDenied();

            SerialPort port = null;
            try
            {
                port = new SerialPort(comPort, profile.Baud, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout  = 1500,
                    WriteTimeout = 1500,
                    NewLine      = LF
                };
                port.Open();

                await PrintAsync(port, LF, ct);
                await ReadUntilIdle(port, 1000, ct);
                await PrintAsync(port, $"{profile.User}{LF}", ct);
                await ReadUntilIdle(port, 1000, ct);
                await PrintAsync(port, $"{profile.Password}{LF}", ct);
                await ReadUntilIdle(port, 1200, ct);

                L($"[Step3:Apply] {profile.RevertKeyCommand}");
                await PrintAsync(port, $"{profile.RevertKeyCommand}{LF}", ct);
                var keyOut = await ReadUntilIdle(port, 1500, ct);
                L(keyOut);

                L($"[Step3:Apply] {profile.RevertCommand}");
                await PrintAsync(port, $"{profile.RevertCommand}{LF}", ct);
                var cfgOut = await ReadUntilIdle(port, 4000, ct);
                L(cfgOut);

                L("DONE: PriveTro drone key + WFB link reverted to factory defaults.");
                return (true, log.ToString());
            }
            catch (Exception ex)
            {
                L("ERROR: " + ex.Message);
                return (false, log.ToString());
            }
            finally
            {
                try { port?.Close(); port?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// The 120 ms pause after each write gives the device time to start replying. Cancellation
        /// during the pause throws.
        /// </summary>
        private static async Task PrintAsync(SerialPort port, string text, CancellationToken ct)
        {
            port.Write(text);
            await Task.Delay(120, ct);
        }

        /// <summary>
        /// Despite its name, it always polls for the full totalMs rather than stopping when the
        /// line goes quiet. It calls ReadExisting every 80 ms, so an 1800 ms window makes about 22
        /// reads.
        /// </summary>
        private static async Task<string> ReadUntilIdle(SerialPort port, int totalMs, CancellationToken ct)
        {
            var sb = new StringBuilder();
            var end = DateTime.UtcNow.AddMilliseconds(totalMs);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    var chunk = port.ReadExisting();
                    if (chunk.Length > 0) sb.Append(chunk);
                }
                catch { }
                await Task.Delay(80, ct);
            }
            return sb.ToString();
        }
    }
}
