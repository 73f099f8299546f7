/*
 * Wraps SharpDX DirectInput, plus XInput and a separate HID reader, so callers can list game
 * controllers, read axes and buttons by device GUID, and drive a centering force. Joystick objects
 * are cached per GUID string in _devices. Axis reads and FFB calls create and acquire them lazily,
 * and after failures they dispose and rebuild them, with per-GUID time backoffs so a broken device
 * is not hammered every tick. Force feedback goes through one constant-force Effect per device,
 * whose working combination of flags, axis and direction is found once and remembered. Most public
 * methods take _devicesLock, so the GUID-keyed collections change under that one lock, and nested
 * calls re-enter it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.DirectInput;

namespace PriveTro.Pro.Core.Services
{
    // Service for reading DirectInput axes from steering wheel
    public class DirectInputService : IDisposable
    {
        /// <summary>
        /// User slot passed to both XInputGetState imports; only slot 0 is ever polled, so with
        /// several pads connected only that one feeds the XInput paths.
        /// </summary>
        private const uint XInputUserIndex = 0u;
        /// <summary>
        /// Compared with the whole SharpDXException.HResult in IsInvalidWindowHandle; a match
        /// selects the foreground-window retry in InitializeDevice and the 1-second rather than
        /// 15-second backoff.
        /// </summary>
        private const int ErrorInvalidWindowHandle = -2147023496;

        /// <summary>
        /// Null when construction failed; GetAvailableDevices tries to create it again, while
        /// InitializeDevice and ApplySteeringCenteringForce just return while it is null.
        /// </summary>
        private DirectInput? _directInput;

        /// <summary>
        /// Sequential layout so the native XInputGetState call can fill the struct directly; field
        /// order and widths must stay as they are. Thumb values are signed 16-bit, triggers 0..255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RawXInputGamepad
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        /// <summary>
        /// Packet number followed by the gamepad block, matching the native state layout; only
        /// Gamepad is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RawXInputState
        {
            public uint dwPacketNumber;
            public RawXInputGamepad Gamepad;
        }

        /// <summary>
        /// Preferred XInput entry point; TryReadAllXInputAxes falls back to the xinput9_1_0 import
        /// below only when this call returns non-zero.
        /// </summary>
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState1_4(uint dwUserIndex, out RawXInputState pState);

        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState9_1_0(uint dwUserIndex, out RawXInputState pState);

        /// <summary>
        /// Last-resort window for the cooperative level: used when the process has no main window,
        /// and when acquiring on the chosen window fails.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern IntPtr GetDesktopWindowHandle();

        /// <summary>
        /// Consulted only after Acquire fails with the invalid-window-handle error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowHandle();

        /// <summary>
        /// Set by each GetAvailableDevices call; true only when no joystick-type or driving-type
        /// device was found but at least one gamepad was. While it is true, axis reads try XInput
        /// slot 0 before DirectInput, whatever GUID was asked for.
        /// </summary>
        private bool _xInputAvailable = false;
        /// <summary>
        /// Sorted, pipe-joined instance GUIDs from the last enumeration; the device snapshot is
        /// logged only when this changes, so repeated polling of an unchanged set logs nothing.
        /// </summary>
        private string? _available_devices_fingerprint;
        /// <summary>
        /// When set, ApplySteeringCenteringForce negates the steering value before either FFB
        /// branch, so DirectInput devices and the HID reader are both inverted.
        /// </summary>
        private bool _invertMozaFfb = false;

        public void SetMozaFfbInvert(bool invert)
        {
            _invertMozaFfb = invert;
        }
        /// <summary>
        /// Live, acquired Joystick per instance GUID string. An entry is added only after
        /// InitializeDevice fully succeeds; stale-device cleanup, RecreateDevice and Dispose are
        /// the places that remove entries.
        /// </summary>
        private Dictionary<string, Joystick> _devices = new Dictionary<string, Joystick>();
        /// <summary>
        /// Guards _devices and the GUID-keyed tracking collections. C# lock is re-entrant, which
        /// nested calls such as TryReadAxis → RecreateDevice → InitializeDevice rely on.
        /// </summary>
        private readonly object _devicesLock = new object();

        // Track last magnitude per device to throttle FFB commands
        private readonly Dictionary<string, int> _lastFfbMag = new Dictionary<string, int>();

        // Track persistent effects per device to allow updating parameters without recreation
        private readonly Dictionary<string, Effect> _springEffects = new Dictionary<string, Effect>();
        /// <summary>
        /// One running ConstantForce effect per GUID, created by the first accepted profile and
        /// then updated in place; removed whenever a profile fails or FFB tracking is reset.
        /// </summary>
        private readonly Dictionary<string, Effect> _constantForceEffects = new Dictionary<string, Effect>();
        // Track which force type succeeded for each device so we don't repeatedly retry failures.
        private readonly Dictionary<string, (EffectFlags flags, int[]? directions)> _ffbProfileByGuid =
            new Dictionary<string, (EffectFlags, int[]?)>();
        /// <summary>
        /// Axis offsets cached by GetApplicationDefinedAxisIds; an empty array is never served from
        /// the cache, so an empty enumeration is repeated on the next call.
        /// </summary>
        private readonly Dictionary<string, int[]> _deviceAxisIdsByGuid = new Dictionary<string, int[]>();
        /// <summary>
        /// GUIDs on which EnsureFfbPrepared has already set the exclusive level, gain and
        /// actuators; cleared when the effect is disposed or tracking is reset, so preparation runs
        /// again.
        /// </summary>
        private readonly HashSet<string> _ffbPreparedDevices = new HashSet<string>();
        /// <summary>
        /// GUIDs whose last FFB apply or disable threw; lets the error be logged once until a later
        /// call succeeds.
        /// </summary>
        private readonly HashSet<string> _failingDevices = new HashSet<string>();
        /// <summary>
        /// GUIDs whose capabilities were already logged; ResetFfbTracking does not clear it, so a
        /// rebuilt or replugged device is not logged again. Only Dispose empties it.
        /// </summary>
        private readonly HashSet<string> _capabilityLoggedDevices = new HashSet<string>();
        /// <summary>
        /// GUIDs for which no constant-force candidate was accepted; used only to log that once,
        /// not to skip the search on later calls.
        /// </summary>
        private readonly HashSet<string> _incompatibleFfbDevices = new HashSet<string>();
        /// <summary>
        /// Window set through SetCooperativeWindowHandle; while it is zero, each caller picks the
        /// process main window or the desktop window instead.
        /// </summary>
        private IntPtr _cooperativeWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Per-GUID time before which InitializeDevice will not retry after a failure. The entry's
        /// presence also suppresses repeat error logs.
        /// </summary>
        private readonly Dictionary<string, DateTime> _deviceBackoffUntil = new Dictionary<string, DateTime>();
        /// <summary>
        /// Per-GUID 5-second throttle on RecreateDevice, so a device that fails on every poll is
        /// torn down and rebuilt at most once per window.
        /// </summary>
        private readonly Dictionary<string, DateTime> _pollBackoffUntil = new Dictionary<string, DateTime>();
        private readonly MozaHidReader _mozaReader = new MozaHidReader();

        /// <summary>
        /// If DirectInput cannot be created, the exception is logged and the HID reader's Start is
        /// skipped, because it follows in the same try block.
        /// </summary>
        public DirectInputService()
        {
            try
            {
                _directInput = new DirectInput();
                _mozaReader.Start();
            }
            catch (Exception ex)
            {
                LogService.LogError("DirectInputService: Failed to initialize DirectInput", ex);
            }
        }

        // Get list of available game controllers with their GUIDs (keyboards and mice excluded)
        public List<DeviceInfo> GetAvailableDevices()
        {
            lock (_devicesLock)
            {
                // Recreated lazily so a failed constructor does not leave the service without
                // enumeration for good; if creation fails again, an empty list is returned.
                if (_directInput == null)
                {
                    try
                    {
                        _directInput = new DirectInput();
                        LogService.LogInfo("DirectInputService: Recreated DirectInput interface");
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("DirectInputService: Failed to recreate DirectInput interface", ex);
                        return new List<DeviceInfo>();
                    }
                }

                try
                {
                    // Three device types are queried separately, then the game-control class. Each
                    // count is logged on its own, and the raw type lists, not the merged list,
                    // decide _xInputAvailable below.
                    var devices = _directInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AllDevices)
                        .ToList();
                    var driving = _directInput.GetDevices(DeviceType.Driving, DeviceEnumerationFlags.AllDevices)
                        .ToList();
                    var gamepads = _directInput.GetDevices(DeviceType.Gamepad, DeviceEnumerationFlags.AllDevices)
                        .ToList();

                    var xinput = new List<DeviceInstance>();
                    try
                    {
                        // Separate try block: a failure here leaves xinput empty but keeps the
                        // type-based results.
                        xinput = _directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AllDevices).ToList();
                    }
                    catch (Exception xex)
                    {
                        LogService.LogError("DirectInputService: Error enumerating XInput devices via DInput", xex);
                    }

                    // One device can be reported by several queries, so entries are grouped by
                    // instance GUID and the first is kept. For example, a wheel listed under both
                    // Driving and GameControl appears once.
                    var combined = devices.Concat(driving).Concat(gamepads).Concat(xinput)
                        .GroupBy(d => d.InstanceGuid)
                        .Select(g => g.First())
                        .ToList();

                    // Deduplicate per-change: log device snapshot only when fingerprint changes
                    var currentFingerprint = string.Join("|", combined.Select(d => d.InstanceGuid.ToString()).OrderBy(s => s, StringComparer.Ordinal));
                    if (currentFingerprint != _available_devices_fingerprint)
                    {
                        _available_devices_fingerprint = currentFingerprint;
                        LogService.LogInfo($"DirectInputService: Found {devices.Count} joystick, {driving.Count} driving, {gamepads.Count} gamepad, {xinput.Count} xinput-class control device(s)");
                        foreach (var dev in combined)
                        {
                            LogService.LogInfo($"DirectInputService: Device - InstanceName: {dev.InstanceName}, ProductName: {dev.ProductName}, Type: {dev.Type}, Subtype: {dev.Subtype}, GUID: {dev.InstanceGuid}");
                        }
                    }

                    // A device found only through the game-control class query does not count
                    // here, since only the three type lists are checked.
                    _xInputAvailable = devices.Count == 0 && driving.Count == 0 && gamepads.Count > 0;

                    // Exclude keyboards and mice from the controller list
                    var controllers = combined
                        .Where(d => d.Type != DeviceType.Keyboard && d.Type != DeviceType.Mouse)
                        .ToList();

                    // Disconnect detection: remove stale DirectInput objects for devices no longer present.
                    var presentGuids = controllers
                        .Select(d => d.InstanceGuid.ToString())
                        .ToHashSet();

                    // ToList snapshots the stale keys because the loop removes from _devices.
                    // ResetFfbTracking runs while the Joystick is still in _devices, so it can
                    // switch that device's actuators off before it is disposed.
                    foreach (var staleGuid in _devices.Keys.Where(guid => !presentGuids.Contains(guid)).ToList())
                    {
                        // Its effects and FFB state go too, so a replugged device is prepared afresh.
                        ResetFfbTracking(staleGuid);
                        try
                        {
                            _devices[staleGuid]?.Dispose();
                        }
                        catch
                        {
                            // Ignore disposal failures while device is being unplugged.
                        }

                        _devices.Remove(staleGuid);
                        LogService.LogInfo($"DirectInputService: Removed stale device handle for disconnected device {staleGuid}");
                    }

                    // Missing names become empty strings. GUIDs use the default Guid.ToString()
                    // form, the same string used as the _devices key and in presentGuids.
                    var result = controllers
                        .Select(d => new DeviceInfo
                        {
                            Name = d.InstanceName ?? string.Empty,
                            Guid = d.InstanceGuid.ToString()
                        })
                        .ToList();

                    // The HID reader is listed under its synthetic GUID only while it is active;
                    // the Any check keeps it from appearing twice.
                    if (_mozaReader.IsActive)
                    {
                        if (!result.Any(d => d.Guid == MozaHidReader.SyntheticGuid))
                        {
                            result.Add(new DeviceInfo { Name = "MOZA HID Native (USB25)", Guid = MozaHidReader.SyntheticGuid });
                            LogService.LogInfo("DirectInputService: Added MOZA HID Native virtual device");
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogService.LogError("DirectInputService: Error enumerating devices", ex);
                    // Any enumeration failure returns an empty list to the caller rather than
                    // throwing.
                    return new List<DeviceInfo>();
                }
            }
        }

        // Initialize device by GUID
        public void InitializeDevice(string? guid)
        {
            // Returns silently for an empty GUID, the synthetic HID GUID, a missing DirectInput
            // interface, an already cached device, or a GUID still in backoff. Callers detect
            // failure by checking _devices afterwards.
            lock (_devicesLock)
            {
                if (string.IsNullOrEmpty(guid))
                {
                    return;
                }

                if (guid == MozaHidReader.SyntheticGuid)
                {
                    return; // Handled by direct HID reader
                }

                if (_directInput == null)
                {
                    return;
                }

                if (_devices.ContainsKey(guid!))
                {
                    return;
                }

                if (_deviceBackoffUntil.TryGetValue(guid!, out var until) && DateTime.UtcNow < until)
                {
                    // Still in backoff; skip re-init until the device has had time to settle
                    return;
                }

                Joystick? joystick = null;
                try
                {
                    // Guid.Parse throws on a malformed string; the catch below then puts that
                    // string into the 15-second backoff like any other failure.
                    joystick = new Joystick(_directInput, Guid.Parse(guid!));

                    // An explicitly set window wins; otherwise the process main window is used,
                    // then the desktop window.
                    var hwnd = _cooperativeWindowHandle != IntPtr.Zero ? _cooperativeWindowHandle : GetMostValidWindowHandle();
                    // Background exclusive is tried first, dropping silently to non-exclusive;
                    // coopLevel records which one was applied, for the log line.
                    var coopLevel = SetCooperativeLevelWithFallback(joystick, hwnd);

                    try
                    {
                        joystick.Acquire();
                    }
                    catch (SharpDX.SharpDXException acquireEx) when (IsInvalidWindowHandle(acquireEx))
                    {
                        // Invalid window handle: retry with the foreground window.
                        var foregroundHandle = GetForegroundWindowHandle();
                        // Retries only when a different, non-zero foreground window exists;
                        // otherwise the rethrow sends the error to the outer catch and its
                        // 1-second backoff.
                        if (foregroundHandle != IntPtr.Zero && foregroundHandle != hwnd)
                        {
                            coopLevel = SetCooperativeLevelWithFallback(joystick, foregroundHandle);
                            joystick.Acquire();
                            hwnd = foregroundHandle;
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (SharpDX.SharpDXException)
                    {
                        // Any other acquire failure drops to background non-exclusive on the same
                        // window, then on the desktop window if that throws too. A failure inside
                        // the foreground retry above is not caught here; it goes straight to the
                        // outer catch.
                        try
                        {
                            joystick.Unacquire();
                        }
                        catch
                        {
                            // Ignore; cooperative level is changed below.
                        }

                        var nonExclusiveLevel = CooperativeLevel.Background | CooperativeLevel.NonExclusive;
                        try
                        {
                            joystick.SetCooperativeLevel(hwnd, nonExclusiveLevel);
                            joystick.Acquire();
                            coopLevel = nonExclusiveLevel;
                            LogService.LogInfo("DirectInputService: Device " + guid + " acquired in non-exclusive mode");
                        }
                        catch
                        {
                            var desktopHandle = GetDesktopWindowHandle();
                            joystick.SetCooperativeLevel(desktopHandle, nonExclusiveLevel);
                            joystick.Acquire();
                            coopLevel = nonExclusiveLevel;
                            hwnd = desktopHandle;
                            LogService.LogInfo("DirectInputService: Device " + guid + " acquired in non-exclusive mode on the desktop window");
                        }
                    }

                    // Stored only after acquisition succeeded; clearing the backoff entry means
                    // the next failure for this GUID is logged again.
                    _devices[guid!] = joystick;
                    _deviceBackoffUntil.Remove(guid!);
                    LogDeviceCapabilities(guid!, joystick);

                    LogService.LogInfo($"DirectInputService: Initialized device {guid} with cooperative level {coopLevel} on HWND {hwnd}");
                }
                catch (Exception ex)
                {
                    // The half-built Joystick is disposed and nothing is added to _devices, so the
                    // next attempt starts from a new object.
                    joystick?.Dispose();
                    // Short retry for invalid window handle failures, longer backoff otherwise.
                    var isInvalidWindowHandle = ex is SharpDX.SharpDXException sdxc
                        && IsInvalidWindowHandle(sdxc);
                    // An invalid-handle error blocks InitializeDevice for 1 s and any other error
                    // for 15 s; reads during that time just return false.
                    var backoffSecs = isInvalidWindowHandle ? 1 : 15;
                    // Logs only when no backoff entry exists. The entry is removed only on
                    // success, so a device that keeps failing logs its first error and then stays
                    // quiet.
                    var shouldLog = !_deviceBackoffUntil.ContainsKey(guid!);
                    _deviceBackoffUntil[guid!] = DateTime.UtcNow.AddSeconds(backoffSecs);
                    if (shouldLog)
                        LogService.LogError($"DirectInputService: Error initializing device {guid}, retry in {backoffSecs}s", ex);
                }
            }
        }

        private static bool IsInvalidWindowHandle(SharpDX.SharpDXException ex)
            => ex.HResult == ErrorInvalidWindowHandle;

        private void LogDeviceCapabilities(string guid, Joystick device)
        {
            // Runs at most once per GUID for the service's lifetime; if reading capabilities
            // throws, the GUID stays unmarked and the next initialization tries again.
            if (_capabilityLoggedDevices.Contains(guid))
            {
                return;
            }

            try
            {
                var capabilities = device.Capabilities;
                // Spring and ConstantForce are named by effect GUID, other effects by their
                // driver-reported name; Distinct and ordering keep the log line stable.
                var effectNames = device.GetEffects()
                    .Select(effect => effect.Guid == EffectGuid.Spring
                        ? "Spring"
                        : effect.Guid == EffectGuid.ConstantForce ? "ConstantForce" : effect.Name)
                    .Distinct()
                    .OrderBy(name => name)
                    .ToArray();

                LogService.LogInfo($"DirectInputService: FFB capabilities for {guid}: HID={capabilities.IsHumanInterfaceDevice}, effects={effectNames.Length} [{string.Join(", ", effectNames)}]");
                _capabilityLoggedDevices.Add(guid);
            }
            catch (Exception ex)
            {
                LogService.LogError("DirectInputService: Failed to read FFB capabilities for " + guid, ex);
            }
        }

        /// <summary>
        /// Zero or unchanged handles are ignored; a new handle is stored and applied to every
        /// cached device at once.
        /// </summary>
        public void SetCooperativeWindowHandle(IntPtr windowHandle)
        {
            if (windowHandle == IntPtr.Zero || windowHandle == _cooperativeWindowHandle)
            {
                return;
            }

            _cooperativeWindowHandle = windowHandle;
            ReapplyCooperativeLevel();
        }

        public void ForceReacquireAllDevices()
        {
            lock (_devicesLock)
            {
                // Iterates a copy because RecreateDevice removes and re-adds entries in _devices
                // during the loop.
                foreach (var entry in _devices.ToList())
                {
                    try
                    {
                        entry.Value.Unacquire();
                        entry.Value.Acquire();
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("DirectInputService: Force reacquire failed for device " + entry.Key, ex);
                        // RecreateDevice does nothing if this GUID was rebuilt within the last 5
                        // seconds.
                        RecreateDevice(entry.Key);
                    }
                }
            }
        }

        private void ReapplyCooperativeLevel()
        {
            lock (_devicesLock)
            {
                if (_cooperativeWindowHandle == IntPtr.Zero)
                {
                    return;
                }

                // Failures here are only logged and the device stays in _devices; reads call
                // Acquire before polling anyway, and a read that fails triggers recreation.
                foreach (var entry in _devices)
                {
                    try
                    {
                        entry.Value.Unacquire();
                        SetCooperativeLevelWithFallback(entry.Value, _cooperativeWindowHandle);
                        entry.Value.Acquire();
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("DirectInputService: Failed to apply cooperative window for device " + entry.Key, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the level actually applied. There is one fallback only: if the non-exclusive
        /// call also throws, the exception reaches the caller.
        /// </summary>
        private static CooperativeLevel SetCooperativeLevelWithFallback(Joystick joystick, IntPtr hwnd)
        {
            var exclusiveLevel = CooperativeLevel.Background | CooperativeLevel.Exclusive;
            try
            {
                joystick.SetCooperativeLevel(hwnd, exclusiveLevel);
                return exclusiveLevel;
            }
            catch
            {
                var nonExclusiveLevel = CooperativeLevel.Background | CooperativeLevel.NonExclusive;
                joystick.SetCooperativeLevel(hwnd, nonExclusiveLevel);
                return nonExclusiveLevel;
            }
        }

        private static IntPtr GetMostValidWindowHandle()
        {
            try
            {
                // MainWindowHandle is zero for a process without a main window, and then the
                // desktop window is returned.
                var currentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (currentHandle != IntPtr.Zero)
                {
                    return currentHandle;
                }
            }
            catch
            {
                // Ignore and try desktop window fallback.
            }

            return GetDesktopWindowHandle();
        }

        // Read axis value from device
        public bool TryReadAxis(string? guid, string axisName, out int value)
        {
            lock (_devicesLock)
            {
                // Starts at 32767, the centre of the 0..65535 range used throughout, so every
                // false return reports a centred axis.
                value = 32767;
                if (string.IsNullOrEmpty(guid))
                {
                    return false;
                }

                if (guid == MozaHidReader.SyntheticGuid)
                {
                    return _mozaReader.TryReadAxis(axisName, out value);
                }

                // With XInput mode on, the guid matters only if the XInput read fails, for example
                // when no pad is in slot 0.
                if (_xInputAvailable)
                {
                    if (TryReadXInputAxis(axisName, out value))
                    {
                        return true;
                    }
                }

                // Lazy initialization: reading a device that was never initialized, or that was
                // torn down, calls InitializeDevice, which respects the backoff.
                if (!_devices.ContainsKey(guid))
                {
                    // Try to initialize device if not found
                    InitializeDevice(guid);
                    if (!_devices.ContainsKey(guid))
                    {
                        return false;
                    }
                }

                var device = _devices[guid];
                try
                {
                    // Acquire before each read re-acquires a device that lost acquisition, and
                    // Poll refreshes polled devices before GetCurrentState.
                    device.Acquire();
                    device.Poll();

                    var state = device.GetCurrentState();

                    // Unknown axis names still return true, with 32767. Slider0 and Slider1 are
                    // the first two entries of state.Sliders.
                    value = axisName switch
                    {
                        "X" => state.X,
                        "Y" => state.Y,
                        "Z" => state.Z,
                        "RotationX" => state.RotationX,
                        "RotationY" => state.RotationY,
                        "RotationZ" => state.RotationZ,
                        "Slider0" => state.Sliders[0],
                        "Slider1" => state.Sliders[1],
                        _ => 32767 // Default center
                    };

                    return true;
                }
                catch (SharpDX.SharpDXException ex) when (ex.ResultCode == SharpDX.DirectInput.ResultCode.InputLost || ex.ResultCode == SharpDX.DirectInput.ResultCode.NotAcquired)
                {
                    try
                    {
                        LogService.LogInfo($"DirectInputService: Device {guid} lost input, attempting reacquire");
                        // One immediate retry for lost input; if it fails too, the device is
                        // rebuilt (subject to RecreateDevice's 5-second throttle) and false is
                        // returned.
                        device.Acquire();
                        device.Poll();

                        var state = device.GetCurrentState();
                        value = axisName switch
                        {
                            "X" => state.X,
                            "Y" => state.Y,
                            "Z" => state.Z,
                            "RotationX" => state.RotationX,
                            "RotationY" => state.RotationY,
                            "RotationZ" => state.RotationZ,
                            "Slider0" => state.Sliders[0],
                            "Slider1" => state.Sliders[1],
                            _ => 32767
                        };

                        return true;
                    }
                    catch (Exception retryEx)
                    {
                        LogService.LogError($"DirectInputService: Failed to reacquire device {guid}", retryEx);
                        RecreateDevice(guid);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Logs are keyed per GUID so that LogService can rate-limit a device that
                    // fails on every tick.
                    var logKey = "poll_fail_" + (guid ?? "");
                    LogService.LogThrottled(logKey,
                        $"DirectInputService: Error reading axis {axisName} from device {guid}: {ex.Message}", 15);
                    RecreateDevice(guid);
                    return false;
                }
            }
        }

        public bool TryReadAllAxes(string? guid, out Dictionary<string, int> axes)
        {
            lock (_devicesLock)
            {
                // All eight axis names are pre-filled with 32767, so a false or partial read still
                // gives the caller a complete, centred dictionary.
                axes = new Dictionary<string, int>
                {
                    ["X"] = 32767,
                    ["Y"] = 32767,
                    ["Z"] = 32767,
                    ["RotationX"] = 32767,
                    ["RotationY"] = 32767,
                    ["RotationZ"] = 32767,
                    ["Slider0"] = 32767,
                    ["Slider1"] = 32767
                };

                if (string.IsNullOrEmpty(guid))
                {
                    return false;
                }

                if (guid == MozaHidReader.SyntheticGuid)
                {
                    // Returns true if at least one axis the HID reader lists could be read; unread
                    // axes stay centred.
                    var anyRead = false;
                    foreach (var axisName in _mozaReader.AvailableAxisNames())
                    {
                        if (_mozaReader.TryReadAxis(axisName, out var val))
                        {
                            axes[axisName] = val;
                            anyRead = true;
                        }
                    }
                    return anyRead;
                }

                // XInput fast path for multi-axis snapshot.
                if (_xInputAvailable && TryReadAllXInputAxes(out var xInputState))
                {
                    // The XInput path fills six axes; Slider0 and Slider1 stay at 32767.
                    axes["X"] = MapSignedToAxis(xInputState.Gamepad.sThumbLX);
                    axes["Y"] = MapSignedToAxis(xInputState.Gamepad.sThumbLY);
                    // Z combines both triggers: the right trigger pulls it toward 0 and the left
                    // toward 65534. For example, right 255 and left 0 gives 32767 - 32767 = 0, and
                    // both released gives 32767.
                    axes["Z"] = MapSignedPairToAxis(xInputState.Gamepad.bRightTrigger, xInputState.Gamepad.bLeftTrigger);
                    axes["RotationX"] = MapSignedToAxis(xInputState.Gamepad.sThumbRX);
                    axes["RotationY"] = MapSignedToAxis(xInputState.Gamepad.sThumbRY);
                    // RotationZ is the right trigger alone, scaled to 0..65535.
                    axes["RotationZ"] = MapByteToAxis(xInputState.Gamepad.bRightTrigger);
                    return true;
                }

                // DirectInput fallback.
                if (!TryReadJoystickState(guid, out var state) || state == null)
                {
                    return false;
                }

                axes["X"] = state.X;
                axes["Y"] = state.Y;
                axes["Z"] = state.Z;
                axes["RotationX"] = state.RotationX;
                axes["RotationY"] = state.RotationY;
                axes["RotationZ"] = state.RotationZ;
                // The slider count depends on the device, so each slider is copied only if it is
                // present.
                if (state.Sliders != null)
                {
                    if (state.Sliders.Length > 0)
                    {
                        axes["Slider0"] = state.Sliders[0];
                    }

                    if (state.Sliders.Length > 1)
                    {
                        axes["Slider1"] = state.Sliders[1];
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// State read used by TryReadAllAxes, with the same lazy initialization, single reacquire
        /// retry and recreation on failure as TryReadAxis, but with every log throttled. The caller
        /// already holds _devicesLock.
        /// </summary>
        private bool TryReadJoystickState(string guid, out JoystickState? state)
        {
            state = null;

            if (!_devices.ContainsKey(guid))
            {
                // Try to initialize device if not found.
                InitializeDevice(guid);
                if (!_devices.ContainsKey(guid))
                {
                    return false;
                }
            }

            var device = _devices[guid];
            try
            {
                device.Acquire();
                device.Poll();
                state = device.GetCurrentState();
                return true;
            }
            catch (SharpDX.SharpDXException ex) when (ex.ResultCode == SharpDX.DirectInput.ResultCode.InputLost || ex.ResultCode == SharpDX.DirectInput.ResultCode.NotAcquired)
            {
                try
                {
                    // Lost-input and retry logs are throttled under separate keys, so a flapping
                    // device cannot flood the log with either message.
                    LogService.LogThrottled($"input_lost_{guid}",
                        $"DirectInputService: Device {guid} lost input, attempting reacquire", 15);
                    device.Acquire();
                    device.Poll();
                    state = device.GetCurrentState();
                    return true;
                }
                catch (Exception retryEx)
                {
                    LogService.LogThrottled($"reacq_fail_{guid}",
                        $"DirectInputService: Failed to reacquire device {guid}: {retryEx.Message}", 15);
                    RecreateDevice(guid);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogService.LogThrottled($"read_err_{guid}",
                    $"DirectInputService: Error reading state from device {guid}: {ex.Message}", 15);
                RecreateDevice(guid);
                return false;
            }
        }

        /// <summary>
        /// Uses the same mapping as the XInput branch of TryReadAllAxes. Once the pad read succeeds
        /// it returns true for any name, with 32767 for names that have no XInput equivalent, such
        /// as sliders.
        /// </summary>
        private bool TryReadXInputAxis(string axisName, out int value)
        {
            value = 32767;
            if (!TryReadAllXInputAxes(out var state))
            {
                return false;
            }

            switch (axisName)
            {
                case "X":
                    value = MapSignedToAxis(state.Gamepad.sThumbLX);
                    break;
                case "Y":
                    value = MapSignedToAxis(state.Gamepad.sThumbLY);
                    break;
                case "RotationX":
                    value = MapSignedToAxis(state.Gamepad.sThumbRX);
                    break;
                case "RotationY":
                    value = MapSignedToAxis(state.Gamepad.sThumbRY);
                    break;
                case "Z":
                    value = MapSignedPairToAxis(state.Gamepad.bRightTrigger, state.Gamepad.bLeftTrigger);
                    break;
                case "RotationZ":
                    value = MapByteToAxis(state.Gamepad.bRightTrigger);
                    break;
                default:
                    value = 32767;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Zero is the Win32 success code from XInputGetState; a non-zero result, such as no
        /// controller in slot 0, moves on to the older DLL.
        /// </summary>
        private bool TryReadAllXInputAxes(out RawXInputState state)
        {
            if (XInputGetState1_4(XInputUserIndex, out state) == 0)
            {
                return true;
            }

            if (XInputGetState9_1_0(XInputUserIndex, out state) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shifts signed thumb values into 0..65535: -32768 → 0, 0 → 32768, 32767 → 65535.
        /// </summary>
        private static int MapSignedToAxis(short raw)
        {
            return Math.Clamp(raw + 32768, 0, 65535);
        }

        /// <summary>
        /// Scales 0..255 to 0..65535, since 255 × 257 = 65535; for example 128 → 32896.
        /// </summary>
        private static int MapByteToAxis(byte raw)
        {
            return (int)Math.Round(raw * 257.0);
        }

        /// <summary>
        /// Maps the difference of two 0..255 inputs around 32767, with p - n in -1..1. For example,
        /// negative 0 and positive 255 give 32767 + 32767 = 65534, and equal inputs give 32767.
        /// </summary>
        private static int MapSignedPairToAxis(byte negative, byte positive)
        {
            var n = negative / 255.0;
            var p = positive / 255.0;
            return Math.Clamp((int)Math.Round(32767.0 + ((p - n) * 32767.0)), 0, 65535);
        }

        // Recreate device object to fully recover from stale DirectInput handles.
        private void RecreateDevice(string guid)
        {
            lock (_devicesLock)
            {
                // The throttle stamp is written before the rebuild is attempted, so even a failing
                // rebuild blocks further RecreateDevice calls for 5 seconds.
                if (_pollBackoffUntil.TryGetValue(guid, out var until) && DateTime.UtcNow < until)
                    return;
                _pollBackoffUntil[guid] = DateTime.UtcNow.AddSeconds(5);

                try
                {
                    // Effects belong to the old Joystick, so they are stopped and disposed while
                    // it still exists; the next FFB call prepares the new object from scratch.
                    ResetFfbTracking(guid);

                    if (_devices.TryGetValue(guid, out var old))
                    {
                        try
                        {
                            old.Unacquire();
                        }
                        catch
                        {
                            // Ignore unacquire failures and dispose anyway.
                        }

                        try
                        {
                            old.Dispose();
                        }
                        catch
                        {
                            // Ignore disposal failures. We still recreate below.
                        }

                        _devices.Remove(guid);
                    }

                    // InitializeDevice may still skip the rebuild if the GUID is in its own init
                    // backoff; the device then stays absent until a later lazy initialization.
                    InitializeDevice(guid);
                }
                catch (Exception ex)
                {
                    LogService.LogError($"DirectInputService: Failed to recreate device {guid}", ex);
                }
            }
        }

        // Compatibility wrapper retained for older call sites.
        public int ReadAxis(string? guid, string axisName)
        {
            // Same lock and fallbacks as TryReadAxis; callers cannot tell a failed read from a
            // genuinely centred value.
            if (!TryReadAxis(guid, axisName, out var value))
            {
                return 32767; // Default center on failure
            }
            return value;
        }

        // Apply force feedback based on steering position (centering force)
        public void ApplySteeringCenteringForce(string? guid, double centeredSteering, double springStrength)
        {
            lock (_devicesLock)
            {
                // Because this check comes first, the HID reader branch below is also skipped
                // while DirectInput is missing.
                if (string.IsNullOrEmpty(guid) || _directInput == null)
                {
                    return;
                }

                // Global FFB Torque Invert
                if (_invertMozaFfb)
                {
                    centeredSteering = -centeredSteering;
                }

                if (guid == MozaHidReader.SyntheticGuid)
                {
                    // The HID reader gets the same window choice as DirectInput devices.
                    var hwnd = _cooperativeWindowHandle != IntPtr.Zero ? _cooperativeWindowHandle : GetMostValidWindowHandle();
                    _mozaReader.SetFfbWindowHandle(hwnd);
                    _mozaReader.InvertFfb = false; // Already inverted above if enabled

                    var clampedCenteredSteeringRaw = Math.Clamp(centeredSteering, -1.0, 1.0);
                    var clampedSpringStrengthRaw = Math.Clamp(springStrength, 0.0, 1.0);
                    // Same magnitude formula as the DirectInput branch, but without the 50-unit
                    // change throttle; for example, steering 0.5 at strength 0.8 gives 4000.
                    var rawNewMagnitude = (int)Math.Round(clampedCenteredSteeringRaw * clampedSpringStrengthRaw * 10000.0);

                    _mozaReader.TryApplyConstantForce(rawNewMagnitude);
                    return;
                }

                // A device not yet cached is initialized here; if that fails or is in backoff, no
                // force is applied on this call.
                if (!_devices.ContainsKey(guid))
                {
                    InitializeDevice(guid);
                    if (!_devices.ContainsKey(guid))
                    {
                        return;
                    }
                }

                var device = _devices[guid];
                var clampedSteering = Math.Clamp(centeredSteering, -1.0, 1.0);
                var clampedStrength = Math.Clamp(springStrength, 0.0, 1.0);
                // Signed magnitude in -10000..10000; for example, steering -0.25 at strength 1.0
                // gives -2500.
                var newMagnitude = (int)Math.Round(clampedSteering * clampedStrength * 10000.0);

                // Changes smaller than 50 are dropped: with 4000 last sent, 4030 is skipped but
                // 4050 is applied. The first call for a GUID always passes because it has no entry
                // yet.
                if (_lastFfbMag.TryGetValue(guid, out var currentMag) && Math.Abs(currentMag - newMagnitude) < 50)
                {
                    return; // not enough change
                }

                try
                {
                    // Apply the centering force as a constant force; fall back to a gain-only force when no profile works.
                    if (!ApplyConstantForceEffect(guid, device, newMagnitude))
                    {
                        // The gain fallback has no direction, so it uses the absolute magnitude
                        // with a floor of 9000: 4000 or -4000 → 9000, 9500 → 9500, and 0 → 0,
                        // which also turns auto-centre off.
                        var fallbackGain = Math.Abs(newMagnitude) > 0
                            ? Math.Max(Math.Abs(newMagnitude), 9000)
                            : 0;
                        LogService.LogInfo($"DirectInputService: Spring FFB unavailable for {guid}, falling back to constant force");
                        ApplyGainFallback(device, fallbackGain);
                    }

                    // Recorded only after one of the two paths succeeded. A throw keeps the
                    // previous value, so the next call is compared against what was last sent and
                    // retries.
                    _lastFfbMag[guid] = newMagnitude;
                    _failingDevices.Remove(guid);
                }
                catch (Exception ex)
                {
                    // Only the first failure in a row is logged; a later success removes the flag.
                    if (!_failingDevices.Contains(guid))
                    {
                        LogService.LogError($"DirectInputService: Error applying centering FFB for {guid}", ex);
                        _failingDevices.Add(guid);
                    }
                }
            }
        }

        // Compatibility wrapper retained for older call sites.
        public void ApplySteeringForceFeedback(string? guid, double springStrength)
        {
            // Passes steering 0.0, so the computed magnitude is always 0 whatever springStrength
            // is.
            ApplySteeringCenteringForce(guid, 0.0, springStrength);
        }

        // Turn off force feedback emulation
        public void DisableSteeringForceFeedback(string? guid)
        {
            lock (_devicesLock)
            {
                if (string.IsNullOrEmpty(guid))
                {
                    return;
                }

                // The HID reader stops its own FFB; no DirectInput state is touched.
                if (guid == MozaHidReader.SyntheticGuid)
                {
                    _mozaReader.StopFfb();
                    return;
                }

                if (!_devices.ContainsKey(guid))
                {
                    return;
                }

                try
                {
                    // Delete all persistent FFB effects
                    ResetFfbTracking(guid);
                    // A successful disable removes the failure flag, so later errors are logged
                    // again.
                    _failingDevices.Remove(guid);
                }
                catch (Exception ex)
                {
                    if (!_failingDevices.Contains(guid))
                    {
                        LogService.LogError($"DirectInputService: Error disabling FFB for {guid}", ex);
                        _failingDevices.Add(guid);
                    }
                }
                // Set even when the reset threw, so the next ApplySteeringCenteringForce call is
                // throttled against zero.
                _lastFfbMag[guid] = 0;
            }
        }

        private bool ApplyConstantForceEffect(string guid, Joystick device, int magnitude)
        {
            // Deadband: magnitudes within ±25 are sent as 0, and others are limited to ±10000. For
            // example, 20 → 0 and -30 → -30.
            var clampedMagnitude = Math.Abs(magnitude) <= 25 ? 0 : Math.Clamp(magnitude, -10000, 10000);
            try
            {
                EnsureFfbPrepared(guid, device);
                // An empty axis list falls back to offset 0, so an effect can still be attempted.
                var axisIds = GetApplicationDefinedAxisIds(guid, device);
                if (axisIds.Length == 0)
                {
                    axisIds = new[] { 0 };
                }

                // Only the first FFB-capable axis is driven. Both its offset and its resolved
                // object ID are computed because profiles differ in which one they address.
                var selectedAxisOffset = axisIds[0];
                var selectedObjectId = ResolveSelectedAxisCandidate(device, selectedAxisOffset);

                // Fast path that reuses the profile that worked before. If it now fails, the
                // profile is forgotten, the effect disposed, and the full candidate search runs in
                // the same call.
                if (_ffbProfileByGuid.TryGetValue(guid, out var profile))
                {
                    var profileAxis = (profile.flags & EffectFlags.ObjectIds) == EffectFlags.ObjectIds
                        ? selectedObjectId
                        : selectedAxisOffset;
                    if (TryApplyConstantForceProfile(guid, device, clampedMagnitude, profile.flags, profileAxis, profile.directions))
                    {
                        return true;
                    }

                    _ffbProfileByGuid.Remove(guid);
                    DisposeConstantForceEffect(guid);
                }

                // Tried in order: offset addressing without a direction, then with a Cartesian
                // direction (+, then -), then object-ID addressing the same way. The first one the
                // driver accepts is cached with its flags and directions; the axis is resolved
                // again on each call.
                var candidates = new (EffectFlags flags, int axis, int[]? directions, string label)[]
                {
                    (EffectFlags.ObjectOffsets, selectedAxisOffset, null, "offset"),
                    (EffectFlags.ObjectOffsets | EffectFlags.Cartesian, selectedAxisOffset, new[] { 10000 }, "offset cartesian +"),
                    (EffectFlags.ObjectOffsets | EffectFlags.Cartesian, selectedAxisOffset, new[] { -10000 }, "offset cartesian -"),
                    (EffectFlags.ObjectIds, selectedObjectId, null, "object id"),
                    (EffectFlags.ObjectIds | EffectFlags.Cartesian, selectedObjectId, new[] { 10000 }, "object id cartesian +"),
                    (EffectFlags.ObjectIds | EffectFlags.Cartesian, selectedObjectId, new[] { -10000 }, "object id cartesian -")
                };

                foreach (var candidate in candidates)
                {
                    if (TryApplyConstantForceProfile(guid, device, clampedMagnitude, candidate.flags, candidate.axis, candidate.directions))
                    {
                        _ffbProfileByGuid[guid] = (candidate.flags, candidate.directions);
                        _incompatibleFfbDevices.Remove(guid);
                        LogService.LogInfo("DirectInputService: Constant force profile selected for " + guid + ": " + candidate.label);
                        return true;
                    }
                }

                // Returns false once all six candidates fail, so the caller uses the gain
                // fallback. The message is logged once per GUID, until a profile later succeeds.
                if (!_incompatibleFfbDevices.Contains(guid))
                {
                    LogService.LogInfo("DirectInputService: No constant force profile accepted by device " + guid);
                    _incompatibleFfbDevices.Add(guid);
                }

                return false;
            }
            catch (SharpDX.SharpDXException ex) when (ex.ResultCode == Result.InvalidArg)
            {
                // InvalidArg on ConstantForce means the device masked the Force axis (Wheel-only mode).
                LogService.LogInfo($"DirectInputService: Device {guid} masked Force axis (InvalidArg) — likely Wheel-only mode. Use SimHub Lite for Moza.");
                // An InvalidArg that escapes EnsureFfbPrepared or the axis enumeration ends here;
                // InvalidArg from a single candidate is handled inside
                // TryApplyConstantForceProfile. Either way, false sends the caller to the gain
                // fallback.
                return false;
            }
        }

        /// <summary>
        /// Runs once per GUID until reset. DirectInput accepts cooperative-level and property
        /// changes only while unacquired, and effects need exclusive access, hence the order:
        /// unacquire, exclusive level, auto-centre off, full gain, reacquire, actuators on. A throw
        /// leaves the GUID unmarked, so the next call repeats the whole sequence.
        /// </summary>
        private void EnsureFfbPrepared(string guid, Joystick device)
        {
            if (_ffbPreparedDevices.Contains(guid))
            {
                return;
            }

            device.Unacquire();
            SetExclusiveCooperativeLevel(device);
            var deviceProps = device.Properties;
            SetPropertyIfAvailable(deviceProps, "AutoCenter", false);
            SetPropertyIfAvailable(deviceProps, "ForceFeedbackGain", 10000);
            device.Acquire();
            SendForceFeedbackCommandSafe(device, ForceFeedbackCommand.SetActuatorsOn);
            _ffbPreparedDevices.Add(guid);
        }

        private bool TryApplyConstantForceProfile(string guid, Joystick device, int magnitude, EffectFlags flags, int axis, int[]? directions)
        {
            // Infinite duration (-1), full effect gain and no trigger button, so the effect plays
            // until stopped and only Magnitude carries the force.
            var parameters = new EffectParameters
            {
                Flags = flags,
                Duration = -1,
                Gain = 10000,
                SamplePeriod = 0,
                TriggerButton = -1,
                TriggerRepeatInterval = 0,
                Axes = new[] { axis },
                Directions = directions,
                StartDelay = 0,
                Envelope = null,
                Parameters = new ConstantForce { Magnitude = magnitude }
            };

            try
            {
                // Updating an existing effect sends only the type-specific parameters and restarts
                // it; its flags, axis and direction stay as they were when it was created.
                if (_constantForceEffects.TryGetValue(guid, out var existingEffect))
                {
                    existingEffect.SetParameters(parameters, EffectParameterFlags.Start | EffectParameterFlags.TypeSpecificParameters);
                }
                else
                {
                    // A new effect is started once and stored, so later calls take the update
                    // branch above.
                    var newEffect = new Effect(device, EffectGuid.ConstantForce, parameters);
                    newEffect.Start(1, EffectPlayFlags.None);
                    _constantForceEffects[guid] = newEffect;
                }

                return true;
            }
            catch (SharpDX.SharpDXException ex) when (ex.ResultCode == Result.InvalidArg)
            {
                // InvalidArg marks this candidate as rejected, and the effect is discarded so the
                // next candidate builds a new one. Other exceptions propagate to
                // ApplySteeringCenteringForce.
                DisposeConstantForceEffect(guid);
                return false;
            }
        }

        /// <summary>
        /// Stop and Dispose errors are ignored. Removing the prepared flag makes the next
        /// ApplyConstantForceEffect call repeat EnsureFfbPrepared before creating a new effect.
        /// </summary>
        private void DisposeConstantForceEffect(string guid)
        {
            if (_constantForceEffects.TryGetValue(guid, out var cf))
            {
                try { cf.Stop(); } catch { }
                try { cf.Dispose(); } catch { }
                _constantForceEffects.Remove(guid);
            }
            _ffbPreparedDevices.Remove(guid);
        }

        /// <summary>
        /// Maps an axis offset to the driver's object ID for ObjectIds profiles: it picks the FFB
        /// axis with that offset, or else the first one, and returns its ObjectId. If enumeration
        /// or the lookup throws, the offset itself is returned.
        /// </summary>
        private static int ResolveSelectedAxisCandidate(Joystick device, int preferredOffset)
        {
            try
            {
                var availableAxes = device
                    .GetObjects(DeviceObjectTypeFlags.Axis | DeviceObjectTypeFlags.ForceFeedbackActuator)
                    .ToList();

                var selected = availableAxes.FirstOrDefault(x => x.Offset == preferredOffset) ?? availableAxes.FirstOrDefault();
                if (selected.Offset != 0 || availableAxes.Any(static x => x.Offset == 0))
                {
                    return (int)selected.ObjectId;
                }
            }
            catch
            {
                // Use caller preferred offset if enumeration fails.
            }

            return preferredOffset;
        }

        /// <summary>
        /// Used when no constant-force profile works. It sets the device-wide gain and turns
        /// auto-centre on for any gain above 0 and off at 0.
        /// </summary>
        private void ApplyGainFallback(Joystick device, int gain)
        {
            device.Unacquire();
            try
            {
                SetExclusiveCooperativeLevel(device);
                var deviceProps = device.Properties;
                SetPropertyIfAvailable(deviceProps, "AutoCenter", gain > 0);
                SetPropertyIfAvailable(deviceProps, "ForceFeedbackGain", gain);
                SendForceFeedbackCommandSafe(device, ForceFeedbackCommand.SetActuatorsOn);
            }
            finally
            {
                // Reacquires even when a property or cooperative-level call threw; that exception
                // still reaches the caller's catch.
                device.Acquire();
            }
        }

        /// <summary>
        /// Background exclusive is tried first, then foreground exclusive; a second failure
        /// propagates to the caller.
        /// </summary>
        private void SetExclusiveCooperativeLevel(Joystick device)
        {
            var hwnd = _cooperativeWindowHandle != IntPtr.Zero ? _cooperativeWindowHandle : GetMostValidWindowHandle();
            try
            {
                device.SetCooperativeLevel(hwnd, CooperativeLevel.Background | CooperativeLevel.Exclusive);
            }
            catch
            {
                device.SetCooperativeLevel(hwnd, CooperativeLevel.Foreground | CooperativeLevel.Exclusive);
            }
        }

        private static void SendForceFeedbackCommandSafe(Joystick device, ForceFeedbackCommand command)
        {
            try
            {
                device.SendForceFeedbackCommand(command);
            }
            catch
            {
                // Some devices reject FFB commands; ignore.
            }
        }

        /// <summary>
        /// Returns the distinct offsets of objects matching the axis and FFB-actuator flags and
        /// caches them per GUID; the list is logged each time it is enumerated.
        /// </summary>
        private int[] GetApplicationDefinedAxisIds(string guid, Joystick device)
        {
            if (_deviceAxisIdsByGuid.TryGetValue(guid, out var cached) && cached.Length > 0)
            {
                return cached;
            }

            var filtered = device
                .GetObjects(DeviceObjectTypeFlags.Axis | DeviceObjectTypeFlags.ForceFeedbackActuator)
                .Select(x => x.Offset)
                .Distinct()
                .ToArray();

            LogService.LogInfo($"DirectInputService: FFB-capable axes for {guid}: {string.Join(", ", filtered)}");
            _deviceAxisIdsByGuid[guid] = filtered;
            return filtered;
        }

        /// <summary>
        /// Returns a GUID to the no-FFB state: it stops and disposes both effect kinds, forgets the
        /// profile, the prepared flag and the axis cache, then sets gain 0, auto-centre off and
        /// actuators off on a cached device. Device and effect calls swallow their errors, so this
        /// can run while a device is being unplugged.
        /// </summary>
        private void ResetFfbTracking(string guid)
        {
            if (_springEffects.TryGetValue(guid, out var spring))
            {
                try { spring.Stop(); } catch { }
                try { spring.Dispose(); } catch { }
                _springEffects.Remove(guid);
            }
            if (_constantForceEffects.TryGetValue(guid, out var cf))
            {
                try { cf.Stop(); } catch { }
                try { cf.Dispose(); } catch { }
                _constantForceEffects.Remove(guid);
            }
            _ffbProfileByGuid.Remove(guid);
            _incompatibleFfbDevices.Remove(guid);
            _ffbPreparedDevices.Remove(guid);
            if (_devices.TryGetValue(guid, out var device))
            {
                try
                {
                    device.Unacquire();
                    var deviceProps = device.Properties;
                    SetPropertyIfAvailable(deviceProps, "ForceFeedbackGain", 0);
                    SetPropertyIfAvailable(deviceProps, "AutoCenter", false);
                    SendForceFeedbackCommandSafe(device, ForceFeedbackCommand.SetActuatorsOff);
                    device.Acquire();
                }
                catch { }
            }
            _deviceAxisIdsByGuid.Remove(guid);
            // Zeroing the last magnitude means the next apply is throttled against 0: after a
            // reset, a request of 30 is skipped while 60 goes through.
            _lastFfbMag[guid] = 0;
        }

        /// <summary>
        /// Sets a property on the SharpDX properties object by name through reflection; names the
        /// wrapper does not expose, or that are read-only, are skipped without error.
        /// </summary>
        private static void SetPropertyIfAvailable(object target, string propertyName, object value)
        {
            var property = target.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite) return;

            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            object? converted = value;
            // A bool target accepts a number, with non-zero meaning true; other mismatched types
            // go through Convert.ChangeType. Conversion errors propagate to the caller.
            if (propertyType == typeof(bool) && value is not bool)
            {
                converted = Convert.ToInt32(value) != 0;
            }
            else if (propertyType != value.GetType())
            {
                converted = Convert.ChangeType(value, propertyType);
            }

            property.SetValue(target, converted);
        }

        // Read the current state of a button
        public bool IsButtonPressed(string? guid, int buttonIndex)
        {
            lock (_devicesLock)
            {
                if (string.IsNullOrEmpty(guid))
                {
                    return false;
                }

                if (guid == MozaHidReader.SyntheticGuid)
                {
                    return _mozaReader.TryReadButton(buttonIndex, out var pressed) && pressed;
                }

                // Unlike axis reads, a GUID not yet in _devices is not initialized here; the
                // button reads false until an axis read or FFB call initializes the device.
                if (!_devices.ContainsKey(guid))
                {
                    return false;
                }

                try
                {
                    var device = _devices[guid];
                    device.Acquire();
                    device.Poll();

                    var state = device.GetCurrentState();
                    // Out-of-range indices, negatives included, give false rather than throwing.
                    if (buttonIndex >= 0 && buttonIndex < state.Buttons.Length)
                    {
                        return state.Buttons[buttonIndex];
                    }
                }
                catch (SharpDX.SharpDXException ex) when (ex.ResultCode == SharpDX.DirectInput.ResultCode.InputLost || ex.ResultCode == SharpDX.DirectInput.ResultCode.NotAcquired)
                {
                    try
                    {
                        // Lost input gets one reacquire and read without Poll; any failure returns
                        // false without recreating the device.
                        if (_devices.ContainsKey(guid))
                        {
                            _devices[guid].Acquire();
                            var state = _devices[guid].GetCurrentState();
                            if (buttonIndex >= 0 && buttonIndex < state.Buttons.Length)
                            {
                                return state.Buttons[buttonIndex];
                            }
                        }
                    }
                    catch
                    {
                        // Read state failed, fall through to return false
                    }
                }
                catch
                {
                    // Re-create device for DirectInputService to use in the next tick
                    RecreateDevice(guid);
                }

                return false;
            }
        }

        // Compatibility wrapper retained for older call sites.
        public bool ReadButton(string? guid, int buttonIndex)
        {
            return IsButtonPressed(guid, buttonIndex);
        }

        /// <summary>
        /// Disposes the devices, then the effects, then the DirectInput interface and the HID
        /// reader, and empties the FFB and device tracking collections; the two backoff
        /// dictionaries and the fingerprint are left as they are.
        /// </summary>
        public void Dispose()
        {
            lock (_devicesLock)
            {
                foreach (var device in _devices.Values)
                {
                    try
                    {
                        device?.Dispose();
                    }
                    catch
                    {
                        // Suppress while disposing.
                    }
                }

                _devices.Clear();

                foreach (var effect in _springEffects.Values)
                {
                    try { effect.Stop(); } catch { }
                    try { effect.Dispose(); } catch { }
                }
                _springEffects.Clear();

                foreach (var effect in _constantForceEffects.Values)
                {
                    try { effect.Stop(); } catch { }
                    try { effect.Dispose(); } catch { }
                }
                _constantForceEffects.Clear();

                _ffbProfileByGuid.Clear();
                _incompatibleFfbDevices.Clear();
                _ffbPreparedDevices.Clear();
                _deviceAxisIdsByGuid.Clear();
                _capabilityLoggedDevices.Clear();
                _lastFfbMag.Clear();
                _failingDevices.Clear();

                try { _directInput?.Dispose(); } catch { }
                try { _mozaReader.Dispose(); } catch { }
            }
        }
    }
}
