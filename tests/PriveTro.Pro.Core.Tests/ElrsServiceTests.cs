/*
 * Drives ElrsService through one end of a socat pseudo-terminal pair and reads the other end with
 * a SerialPort, as a transmitter would. ReadFrame finds the sync byte and the length, Crc8DvbS2
 * recomputes the checksum, and UnpackChannels splits the 22-byte payload into sixteen 11-bit
 * values. Together they let one test check framing, checksum and channel placement at once. The
 * other tests cover the link dropping when the far end disappears and a connect to a path that
 * does not exist.
 */
using System.Diagnostics;
using System.IO.Ports;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

/// <summary>
/// ElrsService on one end of a socat pseudo-terminal pair, with the frames read back from the
/// other end as the transmitter would read them.
/// </summary>
public class ElrsServiceTests
{
    /// <summary>Two linked pseudo-terminals made by socat; disposing kills socat.</summary>
    private sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// Each pair gets its own uniquely named temp directory, so runs never collide on the tx
        /// and module links.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "privetro-pty-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat;

        public string TxEnd => Path.Combine(_dir, "tx");
        public string ModuleEnd => Path.Combine(_dir, "module");

        public PtyPair()
        {
            Directory.CreateDirectory(_dir);
            var psi = new ProcessStartInfo("socat")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            psi.ArgumentList.Add($"pty,raw,echo=0,link={TxEnd}");
            psi.ArgumentList.Add($"pty,raw,echo=0,link={ModuleEnd}");
            _socat = Process.Start(psi)!;

            // socat creates the links asynchronously. The loop polls every 20 ms for up to 5 s,
            // gives up early if socat has already exited, and cleans up before throwing.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!(File.Exists(TxEnd) && File.Exists(ModuleEnd)))
            {
                if (DateTime.UtcNow > deadline || _socat.HasExited)
                {
                    Dispose();
                    throw new InvalidOperationException("socat did not create the pseudo-terminal pair");
                }
                Thread.Sleep(20);
            }
        }

        public void Kill()
        {
            // A test calls Kill directly to cut the link, and Dispose calls it again. It therefore
            // skips a process that has already exited and swallows the InvalidOperationException a
            // process in an invalid state can raise.
            try
            {
                if (!_socat.HasExited)
                {
                    _socat.Kill();
                    _socat.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            Kill();
            _socat.Dispose();
            // If the temp directory cannot be deleted, the IOException is ignored rather than
            // failing the run.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    private static byte[] ReadFrame(SerialPort module)
    {
        // Skip to the sync byte, then read the length and the rest of the frame.
        while (module.ReadByte() != 0xC8) { }
        // The length byte counts everything after itself (type, payload and CRC), so the whole
        // frame is length + 2 bytes; a length of 24 gives 26.
        var length = module.ReadByte();
        var frame = new byte[length + 2];
        frame[0] = 0xC8;
        frame[1] = (byte)length;
        var read = 2;
        while (read < frame.Length)
        {
            // Read can return fewer bytes than requested, hence the loop. Because ReadTimeout is
            // set, a stalled stream throws instead of hanging.
            read += module.Read(frame, read, frame.Length - read);
        }
        return frame;
    }

    /// <summary>
    /// Bitwise CRC-8, most significant bit first, starting from 0. Each byte is XORed in, then
    /// eight shifts apply, XORing in 0xD5 whenever the top bit was set before the shift.
    /// </summary>
    private static byte Crc8DvbS2(ReadOnlySpan<byte> data)
    {
        byte crc = 0;
        foreach (var d in data)
        {
            crc ^= d;
            for (int b = 0; b < 8; b++)
            {
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0xD5) : (byte)(crc << 1);
            }
        }
        return crc;
    }

    private static int[] UnpackChannels(ReadOnlySpan<byte> payload)
    {
        var channels = new int[16];
        for (int ch = 0; ch < 16; ch++)
        {
            for (int b = 0; b < 11; b++)
            {
                int bit = ch * 11 + b;
                // Bits are packed least-significant first across bytes. Bit b of channel ch sits
                // at stream bit ch*11+b; for example, channel 1 bit 0 is stream bit 11, which is
                // byte 1, bit 3.
                if ((payload[bit / 8] & (1 << (bit % 8))) != 0)
                {
                    channels[ch] |= 1 << b;
                }
            }
        }
        return channels;
    }

    [Fact]
    public void SendChannelsWritesOneCrsfRcFrameWithEachValueInItsChannel()
    {
        using var pty = new PtyPair();
        using var module = new SerialPort(pty.ModuleEnd) { ReadTimeout = 3000 };
        module.Open();
        var elrs = new ElrsService();
        elrs.SetDirectUsbMode(false);
        elrs.SetBaud(0);
        elrs.Connect(pty.TxEnd);
        Assert.True(elrs.IsConnected);

        // Entries of -1 leave a channel as SendChannels set it, as CH13 keeping 172 shows; only
        // index 9 is overridden.
        var overlay = Enumerable.Repeat(-1, 16).ToArray();
        overlay[9] = 1700; // CH10 from a routing template
        elrs.SendChannels(1300, 1500, 172, 400, 500, 600, 700, 800, overlay);

        var frame = ReadFrame(module);
        elrs.Disconnect();

        // The 26 bytes are the sync byte, length 24, the type byte, 22 payload bytes (16 × 11 =
        // 176 bits) and the CRC. The CRC covers the 23 bytes from the type through the end of the
        // payload.
        Assert.Equal(26, frame.Length);
        Assert.Equal(24, frame[1]);
        Assert.Equal(0x16, frame[2]);
        Assert.Equal(Crc8DvbS2(frame.AsSpan(2, 23)), frame[25]);
        var ch = UnpackChannels(frame.AsSpan(3, 22));
        Assert.Equal(1300, ch[0]);  // CH1 steering
        Assert.Equal(1500, ch[1]);  // CH2 throttle
        // The third argument (172) does not go to CH3: it appears in CH13 below, while CH3 stays
        // at 992.
        Assert.Equal(992, ch[2]);
        Assert.Equal(new[] { 400, 500, 600, 700, 800 }, ch[3..8]); // CH4..CH8 aux0..aux4
        Assert.Equal(1700, ch[9]);  // overlay value
        Assert.Equal(172, ch[12]);  // AUX9 (CH13)
        Assert.Equal(992, ch[15]);
        Assert.False(elrs.IsConnected);
    }

    [Fact]
    public void WriteFailureDropsTheLink()
    {
        using var pty = new PtyPair();
        var elrs = new ElrsService();
        elrs.Connect(pty.TxEnd);
        Assert.True(elrs.IsConnected);

        pty.Kill();
        // Once socat is killed, writes fail. Up to 50 sends 10 ms apart, about half a second, give
        // the service time to notice and drop the link.
        for (int i = 0; i < 50 && elrs.IsConnected; i++)
        {
            elrs.SendChannels(992, 992, 992, 992, 992, 992, 992, 992);
            Thread.Sleep(10);
        }

        Assert.False(elrs.IsConnected);
    }

    [Fact]
    public void ConnectToAMissingPortThrowsAndLeavesTheLinkDown()
    {
        var elrs = new ElrsService();
        var missing = Path.Combine(Path.GetTempPath(), "privetro-no-port-" + Guid.NewGuid().ToString("N"));

        // Any exception type is accepted; what counts is that IsConnected stays false after the
        // failed open.
        Assert.ThrowsAny<Exception>(() => elrs.Connect(missing));
        Assert.False(elrs.IsConnected);
    }
}
