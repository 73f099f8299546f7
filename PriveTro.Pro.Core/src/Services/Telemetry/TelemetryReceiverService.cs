/*
 * Receives UDP datagrams on a local endpoint, decodes each with the injected decoder and publishes
 * the resulting frames. Start binds the socket, resets the decoder and statistics, and runs
 * ListenLoopAsync on the thread pool. Stop cancels the loop and closes the socket. The loop and
 * any caller of the statistics properties share the counters, last frame and rate window, all
 * guarded by _sync. Events are raised outside the lock, and FrameReceived fires on the loop's
 * thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services.Telemetry;

/// <summary>
/// Telemetry-Receiver: bindet einen UDP-Port, dekodiert ankommende Datagramme mit einem
/// <see cref="ITelemetryDecoder"/> und veröffentlicht die Kanaldaten.
/// </summary>
public sealed class TelemetryReceiverService : IDisposable
{
    public const string DefaultListenIp = "127.0.0.1";
    public const int DefaultListenPort = 14550;

    private readonly ITelemetryDecoder _decoder;
    /// <summary>
    /// The same output array goes to every Decode call. At most 16 frames per datagram fit, and
    /// only the first count entries returned by that call are read.
    /// </summary>
    private readonly TelemetryFrame[] _decodeBuffer = new TelemetryFrame[16];
    private readonly object _sync = new();

    private TelemetryFrame _lastFrame;
    /// <summary>
    /// _framesReceived counts datagrams. _framesDecoded counts datagrams the decoder accepted
    /// (count &gt;= 0), including those that yielded no frames.
    /// </summary>
    private long _framesReceived;
    private long _framesDecoded;
    private long _decodeErrors;
    private DateTime _lastFrameTime = DateTime.MinValue;
    private DateTime _rateWindowStart = DateTime.MinValue;
    private int _rateWindowCount;
    private double _receiveRateHz;

    private UdpClient _udpClient;
    private CancellationTokenSource _cts;
    private Task _listenTask;

    public event Action<TelemetryFrame> FrameReceived;
    public event Action<bool> ListeningChanged;

    public bool IsListening => _listenTask != null;
    public string DecoderName => _decoder.Name;

    public TelemetryFrame LastFrame { get { lock (_sync) return _lastFrame; } }
    public long FramesReceived { get { lock (_sync) return _framesReceived; } }
    public long FramesDecoded { get { lock (_sync) return _framesDecoded; } }
    public long DecodeErrors { get { lock (_sync) return _decodeErrors; } }
    public double ReceiveRateHz { get { lock (_sync) return _receiveRateHz; } }

    /// <summary>Millisekunden seit dem letzten verarbeiteten Datagramm (-1 = noch keines).</summary>
    public double MillisecondsSinceLastFrame
    {
        get
        {
            lock (_sync)
            {
                // Start clears the timestamp, so -1 also appears after every restart until the
                // first datagram arrives.
                if (_lastFrameTime == DateTime.MinValue) return -1;
                return (DateTime.UtcNow - _lastFrameTime).TotalMilliseconds;
            }
        }
    }

    public TelemetryReceiverService(ITelemetryDecoder decoder)
    {
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
    }

    /// <summary>Bindet den UDP-Port und startet den Empfangs-Task. Wirft, wenn der Port belegt ist.</summary>
    public void Start(string ip = DefaultListenIp, int port = DefaultListenPort)
    {
        if (_listenTask != null) return;

        try
        {
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
        }
        catch (Exception ex)
        {
            LogService.LogError($"TelemetryReceiver: Bind auf {ip}:{port} fehlgeschlagen", ex);
            _udpClient?.Dispose();
            _udpClient = null;
            // The bind error reaches the caller after the client is discarded, leaving the service
            // not listening.
            throw;
        }

        // The decoder and all statistics are cleared so no counter mixes two sessions.
        // _rateWindowCount is not cleared here; setting _rateWindowStart to MinValue makes
        // UpdateRateLocked zero it on the first datagram.
        _decoder.Reset();
        lock (_sync)
        {
            _lastFrame = null;
            _framesReceived = _framesDecoded = _decodeErrors = 0;
            _lastFrameTime = DateTime.MinValue;
            _rateWindowStart = DateTime.MinValue;
            _receiveRateHz = 0;
        }

        _cts = new CancellationTokenSource();
        _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
        LogService.LogInfo($"TelemetryReceiver gestartet: {ip}:{port}, Decoder={_decoder.Name}");
        ListeningChanged?.Invoke(true);
    }

    /// <summary>Stoppt den Empfang; zwei-Stufen-Shutdown (Cancel + Client-Close).</summary>
    public void Stop()
    {
        if (_listenTask == null) return;

        // Cancel and Close both end a pending ReceiveAsync; the loop catches either resulting
        // exception and exits.
        _cts?.Cancel();
        try { _udpClient?.Close(); } catch { /* ignore */ }

        try
        {
            // Teardown continues even if the task has not finished within 500 ms; the timeout is
            // only logged.
            if (!_listenTask.Wait(500))
                LogService.LogError("TelemetryReceiver: Task-Abbruch nach Close() in Timeout");
        }
        catch (AggregateException aex) when (aex.InnerException is OperationCanceledException)
        {
            // erwartet
        }
        catch (Exception ex)
        {
            LogService.LogError("TelemetryReceiver: Fehler beim Task-Abbruch", ex);
        }

        _listenTask = null;
        _cts?.Dispose();
        _cts = null;
        _udpClient?.Dispose();
        _udpClient = null;

        LogService.LogInfo("TelemetryReceiver gestoppt");
        ListeningChanged?.Invoke(false);
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await _udpClient.ReceiveAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // transiente Socket-Fehler (z. B. ICMP Port Unreachable): weiterlesen
                continue;
            }
            catch (Exception ex)
            {
                LogService.LogError("TelemetryReceiver: unerwarteter Empfangsfehler", ex);
                continue;
            }

            // A negative count marks an undecodable datagram. Zero or more means success with that
            // many frames written into _decodeBuffer.
            int count = _decoder.Decode(result.Buffer, _decodeBuffer);
            var now = DateTime.UtcNow;

            lock (_sync)
            {
                _framesReceived++;
                _lastFrameTime = now;
                // The rate counts every datagram, including ones that fail to decode.
                UpdateRateLocked(now);

                if (count < 0)
                {
                    _decodeErrors++;
                }
                else
                {
                    _framesDecoded++;
                    // LastFrame keeps the final frame of the latest datagram that produced any. An
                    // empty or failed datagram leaves it unchanged.
                    if (count > 0) _lastFrame = _decodeBuffer[count - 1];
                }
            }

            // Subscribers run outside the lock so a slow handler does not block property readers.
            // A throwing handler is logged and the remaining frames are still delivered.
            for (int i = 0; i < count; i++)
            {
                try { FrameReceived?.Invoke(_decodeBuffer[i]); }
                catch (Exception ex) { LogService.LogError("TelemetryReceiver: Subscriber-Fehler", ex); }
            }
        }
    }

    /// <summary>
    /// Measures the receive rate over windows of at least one second and is called under _sync for
    /// each datagram. The first datagram opens a window with count 1, and each later one adds 1.
    /// The first datagram arriving at least 1 s after the window start closes it. Example: 51
    /// datagrams with the last at 1.02 s give 51 / 1.02 = 50 Hz, and an empty window starts at that
    /// time. The rate changes only when datagrams arrive, so it keeps its last value after traffic
    /// stops.
    /// </summary>
    private void UpdateRateLocked(DateTime now)
    {
        if (_rateWindowStart == DateTime.MinValue)
        {
            _rateWindowStart = now;
            _rateWindowCount = 0;
        }
        _rateWindowCount++;

        double elapsed = (now - _rateWindowStart).TotalSeconds;
        if (elapsed >= 1.0)
        {
            _receiveRateHz = _rateWindowCount / elapsed;
            _rateWindowStart = now;
            _rateWindowCount = 0;
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
