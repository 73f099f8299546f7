/*
 * Tracks the health of a video link from JSON status datagrams received over UDP. The listen loop
 * parses each datagram into a snapshot of loss, frame rate and link scores plus a heartbeat time.
 * A 250 ms timer and every parsed datagram both call EvaluateAndNotify, which compares current
 * liveness with the last reported value and raises VideoStatusChanged only on a change. Liveness
 * needs both the video channel flag and a heartbeat younger than one second, so silence alone
 * turns it false at the next tick.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PriveTro.Pro.Core.Services.Telemetry
{
    /// <summary>
    /// Empfängt die von einem Video-Sidecar gesendeten UDP-JSON-Status-Datagramme
    /// (Video aktiv, Paketverlust in Prozent, FPS, LinkScore, LinkScoreAlink) und meldet
    /// Änderungen der Video-Lebendigkeit.
    /// </summary>
    public sealed class VideoLinkStatusService : IDisposable
    {
        public const string DefaultListenIp = "127.0.0.1";
        public const int DefaultListenPort = 14555;
        // nach dieser Luecke gilt die Verbindung als tot
        private static readonly TimeSpan StalenessThreshold = TimeSpan.FromMilliseconds(1000);

        private readonly object _sync = new();
        /// <summary>
        /// _lastReportedAlive holds the value last announced and starts false, so the first
        /// datagram with channel v raises the event with true.
        /// </summary>
        private bool _videoAlive;
        private double _lossPct;
        private double _fps;
        private double _linkScore;
        private double _linkScoreAlink;
        private DateTime _lastHeartbeatUtc = DateTime.MinValue;
        private bool _lastReportedAlive;

        private UdpClient? _udpClient;
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private Timer? _stalenessTimer;

        /// <summary>Neue Video-Lebendigkeit (alle 250 ms aus Timer + UDP-Push aktualisiert).</summary>
        public event Action<bool>? VideoStatusChanged;

        /// <summary>
        /// Example: a datagram with channel v at 0 ms keeps this true for the ticks at 250, 500 and
        /// 750 ms. The first tick at or after 1000 ms with no newer datagram sees it false.
        /// </summary>
        public bool IsVideoAlive
        {
            get
            {
                lock (_sync)
                    return _videoAlive && (DateTime.UtcNow - _lastHeartbeatUtc) < StalenessThreshold;
            }
        }

        /// <summary>Aktueller Paketverlust des Streams in Prozent (0 waehrend der Inaktivitaetsphase).</summary>
        public double LossPct { get { lock (_sync) return _lossPct; } }

        /// <summary>Aktuelle Bildrate des laufenden Videos (0 waehrend der Inaktivitaetsphase).</summary>
        public double Fps { get { lock (_sync) return _fps; } }

        /// <summary>Zuletzt empfangener LinkScore.</summary>
        public double LinkScore { get { lock (_sync) return _linkScore; } }

        /// <summary>Zuletzt empfangener LinkScoreAlink.</summary>
        public double LinkScoreAlink { get { lock (_sync) return _linkScoreAlink; } }

        /// <summary>Ob innerhalb der Staleness-Schwelle ein Status-Datagramm empfangen wurde. Im Gegensatz
        /// zu <see cref="IsVideoAlive"/> unabhaengig davon, ob Video aktiv ist.</summary>
        public bool IsLinkFresh { get { lock (_sync) return (DateTime.UtcNow - _lastHeartbeatUtc) < StalenessThreshold; } }

        public bool IsListening => _listenTask != null;

        public void Start(string ip = DefaultListenIp, int port = DefaultListenPort)
        {
            if (_listenTask != null) return;

            try
            {
                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
            }
            catch (Exception ex)
            {
                LogService.LogError($"VideoLinkStatus: Bind auf {ip}:{port} fehlgeschlagen", ex);
                _udpClient?.Dispose();
                _udpClient = null;
                throw;
            }

            _cts = new CancellationTokenSource();
            _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
            // The timer fires 250 ms after Start and then every 250 ms on a thread-pool thread,
            // concurrently with the listen loop.
            _stalenessTimer = new Timer(OnStalenessTick, null, 250, 250);
            LogService.LogInfo($"VideoLinkStatus gestartet: {ip}:{port}");
        }

        public void Stop()
        {
            if (_listenTask == null) return;

            _cts?.Cancel();
            try { _udpClient?.Close(); } catch { /* ignore */ }
            // Disposing the timer stops new ticks from being scheduled. Stop raises no
            // VideoStatusChanged and leaves the snapshot as it was, but IsVideoAlive and
            // IsLinkFresh still turn false once the heartbeat is a second old.
            _stalenessTimer?.Dispose();
            _stalenessTimer = null;

            try
            {
                _listenTask.Wait(500);
            }
            catch (AggregateException aex) when (aex.InnerException is OperationCanceledException)
            {
                // erwartet
            }
            catch (Exception ex)
            {
                LogService.LogError("VideoLinkStatus: Fehler beim Task-Abbruch", ex);
            }

            _listenTask = null;
            _cts?.Dispose();
            _cts = null;
            _udpClient?.Dispose();
            _udpClient = null;

            LogService.LogInfo("VideoLinkStatus gestoppt");
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _udpClient!.ReceiveAsync(ct);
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
                    continue;
                }
                catch (Exception ex)
                {
                    LogService.LogError("VideoLinkStatus: unerwarteter Empfangsfehler", ex);
                    continue;
                }

                try
                {
                    string json = Encoding.UTF8.GetString(result.Buffer);
                    var obj = JObject.Parse(json);
                    // Only a channel equal to v, in any letter case, marks video active. Any other
                    // or missing channel still counts as a heartbeat, so IsLinkFresh stays true
                    // while IsVideoAlive turns false.
                    string ch = (string?)obj["ch"] ?? "";

                    lock (_sync)
                    {
                        _lastHeartbeatUtc = DateTime.UtcNow;
                        _videoAlive = string.Equals(ch, "v", StringComparison.OrdinalIgnoreCase);
                        // Missing or null numeric fields become 0 instead of keeping their
                        // previous value.
                        _lossPct = (double?)obj["loss"] ?? 0;
                        _fps = (double?)obj["fps"] ?? 0;
                        _linkScore = (double?)obj["ls"] ?? 0;
                        _linkScoreAlink = (double?)obj["la"] ?? 0;
                    }

                    // Runs after the lock is released; it takes _sync itself for the comparison
                    // and raises the event outside it.
                    EvaluateAndNotify();
                }
                catch
                {
                    // defektes JSON ignorieren
                }
            }
        }

        /// <summary>
        /// Re-evaluates on each tick, so a stream that falls silent is reported dead without any
        /// datagram arriving.
        /// </summary>
        private void OnStalenessTick(object? state) => EvaluateAndNotify();

        private void EvaluateAndNotify()
        {
            bool alive, changed;
            double loss, fps;
            lock (_sync)
            {
                // Read under the same lock (the getter re-enters it), so a tick's reading cannot be
                // applied after a newer datagram's.
                alive = IsVideoAlive;
                changed = alive != _lastReportedAlive;
                _lastReportedAlive = alive;
                // On a switch to dead, loss and frame rate are zeroed so the properties and the
                // log line show no stale values. Link scores keep their last values.
                if (changed && !alive)
                {
                    _lossPct = 0;
                    _fps = 0;
                }
                loss = _lossPct;
                fps = _fps;
            }

            // Steady state produces no log or event. Each switch is announced once, because the
            // compare and the update of _lastReportedAlive happen under one lock.
            if (!changed) return;

            LogService.LogInfo($"VideoLinkStatus: Video {(alive ? "aktiv" : "inaktiv")} ({loss:F2}% Verlust, {fps:F1} fps)");
            // The event may run on the timer thread or the listen thread. A throwing subscriber is
            // logged so the caller carries on.
            try { VideoStatusChanged?.Invoke(alive); } catch (Exception ex) { LogService.LogError("VideoLinkStatus: Subscriber-Fehler", ex); }
        }

        public void Dispose() => Stop();
    }
}
