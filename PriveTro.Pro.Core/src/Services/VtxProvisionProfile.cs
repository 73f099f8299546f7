/*
 * Holds settable defaults for provisioning a video transmitter through a serial shell: login
 * details and prompts, a command whose answer identifies a ground station, commands that back up,
 * change and revert configuration, and commands that back up, generate, read, push and restore the
 * drone key. WfbKeyStore keeps a local gs.key and drone.key pair in a wfb-key folder under the app
 * data directory.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace PriveTro.Pro.Core.Services
{
    public class VtxProvisionProfile
    {
        /// <summary>
        /// Every property has a public setter, so callers can replace any default.
        /// </summary>
        public int ProfileVersion { get; set; } = 3;
        public int Baud { get; set; } = 115200;
        public string User { get; set; } = "root";
        public string Password { get; set; } = "zxcvbnm";
        public string LoginPrompt { get; set; } = "login:";
        public string PasswordPrompt { get; set; } = "password:";
        public string ShellPromptChar { get; set; } = "#";
        /// <summary>Sent with a line feed, as every command is; its answer must contain GroundStationMatch.</summary>
        public string VersionCommand { get; set; } = "ls /opt/Wifibroadcast-MOZA";
        public string GroundStationMatch { get; set; } = "wfb.yaml";
        /// <summary>Data file that keeps the running config read before ApplyCommands.</summary>
        public string BackupFile { get; set; } = "vtx_config_backup.txt";
        /// <summary>
        /// The backup name carries only today's date, so a second backup on the same day overwrites
        /// the first; RevertCommand later takes the newest by modification time.
        /// </summary>
        public string BackupCommand { get; set; } =
            "cp -p /root/preferences.json /root/preferences_backup_$(date +%Y%m%d).json.bak";

        /// <summary>
        /// Each setting is read with param get just before it is changed with param set, and save
        /// ends the list.
        /// </summary>
        public List<string> ApplyCommands { get; set; } = new List<string>
        {
            "param get a.mavlink.a2:port2_baudrate",
            "param set 0 a.mavlink.a2:port2_baudrate 200 0 2 1500000",
            "param get a.crsf.a2:rc_packet_rate",
            "param set 0 a.crsf.a2:rc_packet_rate 5 0 2 10",
            "param get a.crsf.a2:output_mode",
            "param set 3 a.crsf.a2:output_mode 0 0 1 0",
            "param get a.crsf.a2:channel_mapping",
            "param set 0 a.crsf.a2:channel_mapping 0 0 3 0",
            "param get a.mavlink.a2:pri_ip",
            "param set \"192.168.11.128\" a.mavlink.a2:pri_ip \"\" 0 0 \"\"",
            "save"
        };
        public string RestartCommand { get; set; } = "reboot";
        /// <summary>
        /// ls -t sorts the backups newest first and head keeps one, which is copied back before the
        /// reboot.
        /// </summary>
        public string RevertCommand { get; set; } =
            "cp -p $(ls -t /root/preferences_backup_*.json.bak | head -1) /root/preferences.json && reboot";

        public string DroneKeyPath { get; set; } = "/drone.key";
        /// <summary>
        /// Each key backup is stamped to the second with an _orig.bin suffix, which
        /// RevertKeyCommand matches to restore the latest.
        /// </summary>
        public string BackupKeyCommand { get; set; } = "mkdir -p ~/wfb_key_backup && cp -p /drone.key ~/wfb_key_backup/$(date +%Y%m%d_%H%M%S)_orig.bin && cd ~/wfb_key_backup && ls";
        /// <summary>
        /// Generates the keys inside the backup folder, then confirms gs.key exists and prints its
        /// hash.
        /// </summary>
        public string KeygenCommand { get; set; } = "cd ~/wfb_key_backup && /opt/Wifibroadcast-MOZA/wfb_keygen && ls gs.key && sha256sum gs.key";
        /// <summary>
        /// Prints the hash of the installed key and the first 16 characters of the wfb.yaml hash.
        /// </summary>
        public string InstallNewDroneKeyCommand { get; set; } = "cd ~/wfb_key_backup && cp -p drone.key /drone.key && sha256sum /drone.key && sha256sum /opt/Wifibroadcast-MOZA/wfb.yaml | head -c 16";
        /// <summary>
        /// Keys travel as base64 so binary content passes through the text shell.
        /// </summary>
        public string ReadGsKeyCommand { get; set; } = "cd ~/wfb_key_backup && cat gs.key | base64";
        public string ReadDroneKeyCommand { get; set; } = "cat /drone.key | base64";
        /// <summary>
        /// tr turns each | into a newline before base64 -d, so the encoded key can be sent on one
        /// line with | marking its line breaks.
        /// </summary>
        public string PushDroneKeyCommand { get; set; } = "cd ~/wfb_key_backup && echo <base64> | tr '|' '\n' | base64 -d > /drone.key && sha256sum /drone.key && sha256sum /opt/Wifibroadcast-MOZA/wfb.yaml | head -c 16";
        public string RevertKeyCommand { get; set; } = "cp -p $(ls -t ~/wfb_key_backup/*_orig.bin | head -1) /drone.key && reboot";
    }
}

namespace PriveTro.Pro.Core.Services
{
    public class WfbKeyStore
    {
        /// <summary>
        /// The folder is created on every read, so paths built from it point into an existing
        /// directory.
        /// </summary>
        public string Dir
        {
            get
            {
                string dir = System.IO.Path.Combine(AppPaths.DataDir, "wfb-key");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public string GsKeyPath => System.IO.Path.Combine(Dir, "gs.key");
        public string DroneKeyPath => System.IO.Path.Combine(Dir, "drone.key");
        /// <summary>
        /// A pair counts only when both files exist and neither is empty.
        /// </summary>
        public bool HasPair =>
            File.Exists(GsKeyPath) && File.Exists(DroneKeyPath) &&
            new FileInfo(GsKeyPath).Length > 0 && new FileInfo(DroneKeyPath).Length > 0;

        public byte[] ReadDrone() => File.ReadAllBytes(DroneKeyPath);
        public void WriteGs(byte[] b) => File.WriteAllBytes(GsKeyPath, b);
        public void WriteDrone(byte[] b) => File.WriteAllBytes(DroneKeyPath, b);
        /// <summary>
        /// Each delete is tried separately with errors ignored, so a failure on gs.key still lets
        /// drone.key be removed.
        /// </summary>
        public void Clear()
        {
            try { if (File.Exists(GsKeyPath)) File.Delete(GsKeyPath); } catch { }
            try { if (File.Exists(DroneKeyPath)) File.Delete(DroneKeyPath); } catch { }
        }
    }
}
