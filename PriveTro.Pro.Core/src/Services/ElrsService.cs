using System;
using System.IO.Ports;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Serial link to the ELRS transmitter: each SendChannels call writes one CRSF RC-channels
    /// frame (16 channels of 11 bits, 172..1811, neutral 992) to the open port.
    /// </summary>
    public class ElrsService
    {
        private const byte CrsfSyncByte = 0xC8;
        private const byte CrsfFrameTypeRcChannels = 0x16;
        private const int CrsfChannelCount = 16;
        private const int CrsfPayloadLength = 22; // 16 channels x 11 bits
        private const int CrsfChannelMin = 172;
        private const int CrsfChannelMax = 1811;
        private const int CrsfChannelNeutral = 992;
        private const int WriteTimeoutMs = 500;

        // Zero-based frame slots of the fixed arguments: CH1 steering, CH2 throttle, AUX9 (CH13)
        // and the auxiliary group on CH4..CH8, so that auxPwms[vtxCh - 4] lands on CH vtxCh.
        private const int SteeringSlot = 0;
        private const int ThrottleSlot = 1;
        private const int FirstAuxSlot = 3;
        private const int Aux9Slot = 12;

        private readonly object _portLock = new object();
        private SerialPort? _port;
        private bool _directUsbMode;
        private int _baud;

        public bool IsConnected
        {
            get
            {
                lock (_portLock)
                {
                    return _port != null && _port.IsOpen;
                }
            }
        }

        public void SetLicenseState(ILicenseState license) { }

        /// <summary>
        /// Direct USB mode uses the baud given by SetBaud; otherwise the port keeps its default
        /// speed. Both take effect on the next Connect.
        /// </summary>
        public void SetDirectUsbMode(bool enabled) => _directUsbMode = enabled;

        /// <summary>0 means the connection's default speed.</summary>
        public void SetBaud(int baud) => _baud = baud;

        /// <summary>
        /// Opens the port, closing any link already open. A port that cannot be opened throws, and
        /// the service stays disconnected.
        /// </summary>
        public void Connect(string port)
        {
            lock (_portLock)
            {
                ClosePort();

                var serial = new SerialPort(port)
                {
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    WriteTimeout = WriteTimeoutMs
                };
                if (_directUsbMode && _baud > 0)
                {
                    serial.BaudRate = _baud;
                }

                try
                {
                    serial.Open();
                }
                catch
                {
                    serial.Dispose();
                    throw;
                }

                _port = serial;
                LogService.LogInfo($"ElrsService: Connected to {port} at {serial.BaudRate} baud");
            }
        }

        public void Disconnect()
        {
            lock (_portLock)
            {
                ClosePort();
            }
        }

        /// <summary>
        /// Sends steering on CH1, throttle on CH2, aux0..aux4 on CH4..CH8 and aux8Extended on AUX9
        /// (CH13); the other channels are neutral. An overlay slot other than -1 replaces its
        /// channel. Nothing is sent while disconnected, and a failed write drops the link.
        /// </summary>
        public void SendChannels(int steer, int throttle, int aux8Extended, int aux0, int aux1, int aux2, int aux3, int aux4, int[]? overlay = null)
        {
            var channels = new int[CrsfChannelCount];
            Array.Fill(channels, CrsfChannelNeutral);
            channels[SteeringSlot] = steer;
            channels[ThrottleSlot] = throttle;
            channels[FirstAuxSlot] = aux0;
            channels[FirstAuxSlot + 1] = aux1;
            channels[FirstAuxSlot + 2] = aux2;
            channels[FirstAuxSlot + 3] = aux3;
            channels[FirstAuxSlot + 4] = aux4;
            channels[Aux9Slot] = aux8Extended;

            if (overlay != null)
            {
                for (int i = 0; i < Math.Min(overlay.Length, CrsfChannelCount); i++)
                {
                    if (overlay[i] != -1)
                    {
                        channels[i] = overlay[i];
                    }
                }
            }

            var frame = BuildRcChannelsFrame(channels);

            lock (_portLock)
            {
                if (_port == null || !_port.IsOpen)
                {
                    return;
                }

                try
                {
                    _port.Write(frame, 0, frame.Length);
                }
                catch (Exception ex)
                {
                    LogService.LogError("ElrsService: Write failed, dropping the link", ex);
                    ClosePort();
                }
            }
        }

        /// <summary>
        /// Sync byte, length (type + payload + CRC), type, the channels packed as 11-bit
        /// little-endian values, then the CRC8 (DVB-S2) of type and payload.
        /// </summary>
        private static byte[] BuildRcChannelsFrame(int[] channels)
        {
            var frame = new byte[CrsfPayloadLength + 4];
            frame[0] = CrsfSyncByte;
            frame[1] = CrsfPayloadLength + 2;
            frame[2] = CrsfFrameTypeRcChannels;

            int bitPos = 0;
            foreach (var value in channels)
            {
                var v = Math.Clamp(value, CrsfChannelMin, CrsfChannelMax);
                for (int b = 0; b < 11; b++, bitPos++)
                {
                    if ((v & (1 << b)) != 0)
                    {
                        frame[3 + bitPos / 8] |= (byte)(1 << (bitPos % 8));
                    }
                }
            }

            frame[frame.Length - 1] = Crc8DvbS2(frame, 2, CrsfPayloadLength + 1);
            return frame;
        }

        private static byte Crc8DvbS2(byte[] data, int offset, int count)
        {
            byte crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                {
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0xD5) : (byte)(crc << 1);
                }
            }
            return crc;
        }

        private void ClosePort()
        {
            if (_port == null)
            {
                return;
            }

            try { _port.Close(); } catch { }
            try { _port.Dispose(); } catch { }
            _port = null;
        }
    }
}
