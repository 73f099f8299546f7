/*
 * Polls a MOZA wheel base through the mozaAPI SDK on a background thread and exposes the latest
 * reading plus a constant-force feedback channel. After Start, the loop checks MozaProcessWatcher
 * every two seconds, installs the SDK while the app is present, and reads HID data every 10 ms.
 * Each reading is published as an immutable Snapshot in the volatile _latest field. Readers copy
 * that reference once, so each call sees one consistent reading. Feedback state is shared by
 * callers and the polling thread and is changed only under _ffbLock; Dispose stops feedback, ends
 * the thread and removes the SDK.
 */
using System;
using System.Linq;
using System.Threading;

namespace PriveTro.Pro.Core.Services;

public sealed class MozaHidReader : IDisposable
{
    private const int SdkPollIntervalMs = 10;
    private const int MozaAppCheckIntervalMs = 2000;
    /// <summary>
    /// Holds an immutable copy of one reading. The pedal defaults are the same raw values From
    /// treats as not connected, so Empty reports every pedal, and the wheel, as disconnected.
    /// </summary>
    public sealed class Snapshot
    {
        public static readonly Snapshot Empty = new();

        public bool Connected { get; init; }
        public float SteeringAngleDeg { get; init; }
        public short Throttle { get; init; } = -32768;
        public short Brake { get; init; } = -32768;
        public short Clutch { get; init; } = -32768;
        public short Handbrake { get; init; } = -32767;
        public bool ThrottleConnected { get; init; }
        public bool BrakeConnected { get; init; }
        public bool ClutchConnected { get; init; }
        public bool HandbrakeConnected { get; init; }
        public mozaAPI.GEAR Shift { get; init; } = mozaAPI.GEAR.Unknow;
        public bool[] ButtonsPressed { get; init; } = Array.Empty<bool>();
        public static Snapshot From(mozaAPI.HIDData data)
        {
            var buttons = Array.Empty<bool>();
            if (data.buttons != null)
            {
                buttons = new bool[data.buttons.Length];

                for (int i = 0; i < data.buttons.Length; i++)
                {
                    // A button whose IsPressed throws is recorded as released instead of failing
                    // the whole snapshot.
                    try
                    {
                        buttons[i] = data.buttons[i].IsPressed();
                    }
                    catch
                    {
                        buttons[i] = false;
                    }
                }
            }

            // A NaN steering angle means not connected, and the angle is then stored as 0. Pedals
            // are compared as unsigned: (ushort)-32768 is 32768, so a raw -32768 (handbrake
            // -32767, i.e. 32769) counts as no pedal.
            return new Snapshot
            {
                Connected = !float.IsNaN(data.fSteeringWheelAngle),
                SteeringAngleDeg = float.IsNaN(data.fSteeringWheelAngle) ? 0f : data.fSteeringWheelAngle,
                Throttle = data.throttle,
                Brake = data.brake,
                Clutch = data.clutch,
                Handbrake = data.handbrake,
                ThrottleConnected = (ushort)data.throttle != 32768,
                BrakeConnected = (ushort)data.brake != 32768,
                ClutchConnected = (ushort)data.clutch != 32768,
                HandbrakeConnected = (ushort)data.handbrake != 32769,
                Shift = data.shift,
                ButtonsPressed = buttons
            };
        }
    }

    /// <summary>
    /// The polling thread replaces this reference whole and readers use it without locks; volatile
    /// makes each new snapshot visible across threads.
    /// </summary>
    private volatile Snapshot _latest = Snapshot.Empty;

    public const string SyntheticGuid = "MOZA-SDK-WHEELBASE-00000000-0000-0000-0000-000000000001";
    public const string DisplayName = "MOZA Wheel Base (SDK)";

    private CancellationTokenSource? _cts;
    private Thread? _thread;

    private bool _sdkInstalled;
    private bool _disposed;

    private const int SdkManagerRetryMs = 2000;

    // FFB (via SDK ETConstantForce)
    private readonly object _ffbLock = new();
    private volatile nint _ffbWindowHandle;
    private mozaAPI.ETConstantForce? _ffbForce;
    /// <summary>
    /// int.MinValue means nothing has been sent to the current effect yet, so the next magnitude is
    /// always forwarded.
    /// </summary>
    private int _ffbLastMagnitude = int.MinValue;
    private bool _ffbLogged; // one-shot guard for failure logging
    private bool _invertFfb;
    private string? _lastError;

    /// <summary>
    /// True only while the SDK is installed and the latest reading has a steering angle.
    /// </summary>
    public bool IsActive => _sdkInstalled && _latest.Connected;

    public string? LastError
    {
        get => _lastError;
        private set => _lastError = value;
    }

    public Snapshot Latest => _latest;

    public bool TryReadAxis(string axisName, out int rawValue)
    {
        var s = _latest;

        // The pedal cases below return true whenever the base is connected, even if that pedal's
        // Connected flag is false. AvailableAxisNames lists only the pedals that are present.
        if (!s.Connected)
        {
            rawValue = 0;
            return false;
        }

        // Names are matched exactly and case-sensitively; any other name gives false and 0.
        switch (axisName)
        {
            case "Steering":
                rawValue = ToFullRangeFromSteering(s.SteeringAngleDeg);
                return true;
            case "Throttle":
                rawValue = ToFullRangeFromPedal(s.Throttle);
                return true;
            case "Brake":
                rawValue = ToFullRangeFromPedal(s.Brake);
                return true;
            case "Clutch":
                rawValue = ToFullRangeFromPedal(s.Clutch);
                return true;
            case "Handbrake":
                rawValue = ToFullRangeFromPedal(s.Handbrake);
                return true;

            default:
                rawValue = 0;
                return false;
        }
    }

    public bool InvertFfb
    {
        get => _invertFfb;
        set => _invertFfb = value;
    }

    public void SetFfbWindowHandle(nint hwnd)
    {
        lock (_ffbLock)
        {
            // A changed handle discards the current effect, which was created for the old window;
            // the next TryApplyConstantForce creates a new one.
            if (_ffbWindowHandle == hwnd) return;
            _ffbWindowHandle = hwnd;
            ReleaseFfbForce();
        }
    }

    // Applies a constant-force magnitude through an ETConstantForce effect
    // created on the wheel base; the effect is created once and then only
    // its magnitude is updated.
    public bool TryApplyConstantForce(int magnitude)
    {
        // This is checked before taking the lock, as a quick exit when no device is available.
        if (!_sdkInstalled || !_latest.Connected) return false;

        lock (_ffbLock)
        {
            if (_ffbWindowHandle == nint.Zero) return false;

            try
            {
                if (_ffbForce == null)
                {
                    var code = mozaAPI.ERRORCODE.SUCCESS;
                    _ffbForce = mozaAPI.mozaAPI.createWheelbaseETConstantForce(_ffbWindowHandle, ref code);
                    if (code != mozaAPI.ERRORCODE.SUCCESS || _ffbForce == null)
                    {
                        // Only the first failure in a row is logged; a later successful creation
                        // clears the flag.
                        if (!_ffbLogged)
                        {
                            LogService.LogError("SDK ETConstantForce create failed: " + code);
                            _ffbLogged = true;
                        }
                        _ffbForce = null;
                        return false;
                    }

                    _ffbForce.start();
                    // Resetting the last magnitude guarantees the first value reaches the new
                    // effect.
                    _ffbLastMagnitude = int.MinValue;
                    _ffbLogged = false;
                }

                var value = _invertFfb ? -magnitude : magnitude;
                // Repeated equal values skip the SDK call. For example, magnitude 500 with
                // InvertFfb set sends -500 once, and later calls with 500 send nothing.
                if (value != _ffbLastMagnitude)
                {
                    _ffbForce.setMagnitude(value);
                    _ffbLastMagnitude = value;
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!_ffbLogged)
                {
                    LogService.LogError("SDK FFB apply failed", ex);
                    _ffbLogged = true;
                }

                // Dropping the effect makes the next call create a fresh one.
                ReleaseFfbForce();
                return false;
            }
        }
    }

    // Stops the FFB effect.
    public void StopFfb()
    {
        lock (_ffbLock)
        {
            // The effect object is kept. Clearing the last magnitude makes the next apply resend
            // its value even if it equals the previous one.
            try { _ffbForce?.stop(); } catch { }
            if (_sdkInstalled)
            {
                try { mozaAPI.mozaAPI.stopForceFeedback(); } catch { }
            }
            _ffbLastMagnitude = int.MinValue;
        }
    }

    // Releases the ETConstantForce object.
    private void ReleaseFfbForce()
    {
        // Every caller in this class holds _ffbLock when it calls this.
        try { _ffbForce?.stop(); } catch { }
        _ffbForce = null;
        _ffbLastMagnitude = int.MinValue;
    }

    public bool TryReadButton(int buttonIndex, out bool pressed)
    {
        var s = _latest;

        // Rejects disconnected readings and out-of-range indexes, such as index 12 with 12 buttons
        // (valid 0–11).
        if (!s.Connected || s.ButtonsPressed == null || buttonIndex < 0 || buttonIndex >= s.ButtonsPressed.Length)
        {
            pressed = false;
            return false;
        }

        pressed = s.ButtonsPressed[buttonIndex];
        return true;
    }


    public string[] AvailableAxisNames()
    {
        var s = _latest;

        if (!s.Connected)
            return Array.Empty<string>();

        // Steering is always listed for a connected base; each pedal is listed only when its raw
        // value differs from its no-pedal value.
        var list = new System.Collections.Generic.List<string> { "Steering" };

        if (s.ThrottleConnected)
            list.Add("Throttle");
        if (s.BrakeConnected)
            list.Add("Brake");
        if (s.ClutchConnected)
            list.Add("Clutch");
        if (s.HandbrakeConnected)
            list.Add("Handbrake");

        return list.ToArray();
    }

    public void Start()
    {
        // A second Start is ignored once the thread exists, including after Dispose, so polling is
        // started at most once per instance.
        if (_thread != null)
            return;

        _cts = new CancellationTokenSource();
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "MOZA HID Reader"
        };
        _thread.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Feedback is stopped and the effect released before the SDK is removed further down.
        try { StopFfb(); } catch { }
        lock (_ffbLock) { ReleaseFfbForce(); }

        try { _cts?.Cancel(); } catch { }
        // Waits at most 500 ms for the polling loop, which sees cancellation at the top of its
        // next iteration.
        try { _thread?.Join(500); } catch { }

        try
        {
            if (_sdkInstalled)
            {
                mozaAPI.mozaAPI.removeMozaSDK();
                _sdkInstalled = false;
            }
        }
        catch (Exception ex)
        {
            LogService.LogError("removeMozaSDK failed", ex);
        }
    }

    private void Run()
    {
        // Start assigns _cts before starting the thread, so it is non-null here.
        Run(_cts!.Token);
    }

    private void Run(CancellationToken token)
    {
        // DateTime.MinValue makes the first app check and the first connect attempt happen
        // immediately.
        var lastConnectAttempt = DateTime.MinValue;
        var lastErrorLog = DateTime.MinValue;
        var lastMozaAppCheck = DateTime.MinValue;
        var mozaAppRunning = false;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Check whether the MOZA App process is running.
                // Connects to the device only if it is running.
                if ((DateTime.UtcNow - lastMozaAppCheck).TotalMilliseconds >= MozaAppCheckIntervalMs)
                {
                    lastMozaAppCheck = DateTime.UtcNow;
                    mozaAppRunning = MozaProcessWatcher.IsMozaAppRunning();

                    // The app is gone, so feedback and SDK handles are released and the snapshot
                    // cleared. IsActive then turns false and readers see a disconnected wheel.
                    if (!mozaAppRunning && _sdkInstalled)
                    {
                        try { StopFfb(); } catch { }
                        lock (_ffbLock) { ReleaseFfbForce(); }

                        try
                        {
                            mozaAPI.mozaAPI.removeMozaSDK();
                        }
                        catch (Exception ex)
                        {
                            LogService.LogError("removeMozaSDK failed", ex);
                        }

                        _sdkInstalled = false;
                        _latest = Snapshot.Empty;
                        LogService.LogInfo("MOZA App process no longer detected; SDK handles released");
                    }
                }

                if (!mozaAppRunning)
                {
                    // While the app is absent the loop idles in 100 ms steps and rechecks the app
                    // every two seconds.
                    Thread.Sleep(100);
                    continue;
                }

                if (!_sdkInstalled)
                {
                    if ((DateTime.UtcNow - lastConnectAttempt).TotalMilliseconds >= SdkManagerRetryMs)
                    {
                        lastConnectAttempt = DateTime.UtcNow;

                        // On success, control falls through and reads HID data in the same
                        // iteration.
                        if (TryConnectToMoza())
                        {
                            LogService.LogInfo("MozaSDKManager connected");
                        }
                        else
                        {
                            // This shares lastErrorLog with the read-exception path, so the two
                            // kinds of message together appear at most once every 30 seconds.
                            if ((DateTime.UtcNow - lastErrorLog).TotalSeconds > 30)
                            {
                                LogService.LogInfo("MozaSDKManager not detected: " + LastError + " (retry every " + SdkManagerRetryMs / 1000 + " s)");
                                lastErrorLog = DateTime.UtcNow;
                            }
                            // Wait one SDK poll cycle before the next HID data read/retry.
                            Thread.Sleep(SdkPollIntervalMs);
                            continue;
                        }
                    }
                    else
                    {
                        // Between connect attempts the loop sleeps in 10 ms steps until two
                        // seconds have passed since the last attempt.
                        Thread.Sleep(SdkPollIntervalMs);
                        continue;
                    }
                }

                var error = mozaAPI.ERRORCODE.SUCCESS;
                var hid = mozaAPI.mozaAPI.getHIDData(ref error);

                if (error != mozaAPI.ERRORCODE.SUCCESS)
                {
                    // Any read error clears the snapshot, so readers report disconnected rather
                    // than stale values.
                    _latest = Snapshot.Empty;

                    // For these two codes the SDK is treated as not installed, which sends the
                    // loop back to installMozaSDK after the retry gap. Other errors simply retry
                    // the read.
                    if (error == mozaAPI.ERRORCODE.HID_CONNECTION_CLOSE ||
                        error == mozaAPI.ERRORCODE.MANAGER_IS_NOT_INIT)
                    {
                        _sdkInstalled = false;
                    }

                    LastError = error.ToString();
                    Thread.Sleep(SdkPollIntervalMs);
                    continue;
                }

                _latest = Snapshot.From(hid);
                LastError = null;
            }
            catch (DllNotFoundException ex)
            {
                // This path leaves the loop for good. Because Start returns early once _thread is
                // set, polling does not resume for this instance.
                LogService.LogError("MozaSDKManager.dll not found in output folder", ex);
                LastError = "SDK native libraries missing";
                _sdkInstalled = false;
                break;
            }
            catch (Exception ex)
            {
                // Other read errors are logged at most every 30 seconds; the loop keeps running
                // and sleeps at the bottom.
                if ((DateTime.UtcNow - lastErrorLog).TotalSeconds > 30)
                {
                    LogService.LogError("MOZA SDK read failed", ex);
                    lastErrorLog = DateTime.UtcNow;
                }

                LastError = ex.GetType().Name;
            }

            // The internal polling cycle is fixed at 10 ms.
            Thread.Sleep(SdkPollIntervalMs);
        }
    }

    private bool TryConnectToMoza()
    {
        try
        {
            // _sdkInstalled is set only if installMozaSDK returns without throwing. On failure,
            // the exception text goes to LastError for the retry log line.
            mozaAPI.mozaAPI.installMozaSDK();
            _sdkInstalled = true;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static int ToFullRangeFromSteering(float degrees)
    {
        // Maps ±900° linearly onto 0–65535 and clamps beyond that: 0° gives 0.5 × 65535 = 32767
        // after truncation, 450° gives 49151, and -1000° gives 0.
        const float maxDegrees = 900f;
        float normalized = (degrees + maxDegrees) / (maxDegrees * 2f);

        if (normalized < 0f) normalized = 0f;
        if (normalized > 1f) normalized = 1f;

        return (int)(normalized * 65535f);
    }

    /// <summary>
    /// Reinterprets the 16-bit pattern: 0 stays 0, 32767 stays 32767, -1 becomes 65535 and -32768
    /// becomes 32768.
    /// </summary>
    private static int ToFullRangeFromPedal(short value)
    {
        // 負値（例: -24576 付近）も PriveTro の 0～65535 軸に合わせて unsigned 化。
        return (ushort)value;
    }
}
