// Stand-in for SharpDX.DirectInput (the DirectInput 8 COM wrapper), which has no build for this
// machine. No input device is attached here: enumeration finds none, opening a device fails with
// DirectInput's "device not registered" error, reads report the input as lost, and effects do nothing.
using SharpDX;

namespace SharpDX.DirectInput
{
    public enum DeviceType { Joystick, Driving, Gamepad, Keyboard, Mouse }

    public enum DeviceEnumerationFlags { AllDevices }

    public enum DeviceClass { GameControl }

    [Flags]
    public enum CooperativeLevel { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8 }

    [Flags]
    public enum DeviceObjectTypeFlags { Axis = 3, ForceFeedbackActuator = 0x01000000 }

    public enum ForceFeedbackCommand { SetActuatorsOn = 0x10, SetActuatorsOff = 0x20 }

    [Flags]
    public enum EffectFlags { ObjectIds = 1, ObjectOffsets = 2, Cartesian = 0x10 }

    [Flags]
    public enum EffectParameterFlags { TypeSpecificParameters = 0x100, Start = 0x20000000 }

    public enum EffectPlayFlags { None = 0 }

    /// <summary>DirectInput's own error codes, as SharpDX describes them.</summary>
    public static class ResultCode
    {
        public static readonly ResultDescriptor InputLost =
            new(unchecked((int)0x8007001E), "SharpDX.DirectInput", "DIERR_INPUTLOST", "InputLost");
        public static readonly ResultDescriptor NotAcquired =
            new(unchecked((int)0x8007000C), "SharpDX.DirectInput", "DIERR_NOTACQUIRED", "NotAcquired");
        public static readonly ResultDescriptor DeviceNotRegistered =
            new(unchecked((int)0x80040154), "SharpDX.DirectInput", "DIERR_DEVICENOTREG", "DeviceNotRegistered");
    }

    public static class EffectGuid
    {
        public static readonly Guid ConstantForce = new("13541C20-8E33-11D0-9AD0-00A0C9A06E35");
        public static readonly Guid Spring = new("13541C27-8E33-11D0-9AD0-00A0C9A06E35");
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public DeviceType Type { get; set; }
        public int Subtype { get; set; }
    }

    public class DeviceObjectInstance
    {
        public int Offset { get; set; }
        public int ObjectId { get; set; }
    }

    public class EffectInfo
    {
        public Guid Guid { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class Capabilities
    {
        public bool IsHumanInterfaceDevice { get; set; }
    }

    public class DeviceProperties
    {
        public bool AutoCenter { get; set; }
        public int ForceFeedbackGain { get; set; }
    }

    public class JoystickState
    {
        public int X, Y, Z, RotationX, RotationY, RotationZ;
        public int[] Sliders = new int[2];
        public bool[] Buttons = new bool[128];
    }

    public class DirectInput : IDisposable
    {
        public IEnumerable<DeviceInstance> GetDevices(DeviceType type, DeviceEnumerationFlags flags) => Array.Empty<DeviceInstance>();

        public IEnumerable<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags) => Array.Empty<DeviceInstance>();

        public void Dispose() { }
    }

    public class Joystick : IDisposable
    {
        /// <summary>No device is registered here, so every GUID fails as DirectInput fails for an unplugged one.</summary>
        public Joystick(DirectInput directInput, Guid instanceGuid)
            => throw new SharpDXException(ResultCode.DeviceNotRegistered);

        /// <summary>
        /// In SharpDX these are read from and written to the device; here they are plain objects
        /// whose values reach nothing.
        /// </summary>
        public Capabilities Capabilities { get; } = new();

        public DeviceProperties Properties { get; } = new();

        /// <summary>
        /// SharpDX hands the level to the device and throws on a rejected call; this stub ignores
        /// both arguments.
        /// </summary>
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) { }

        public void Acquire() => throw new SharpDXException(ResultCode.InputLost);

        public void Unacquire() { }

        public void Poll() => throw new SharpDXException(ResultCode.InputLost);

        public JoystickState GetCurrentState() => throw new SharpDXException(ResultCode.InputLost);

        public IEnumerable<EffectInfo> GetEffects() => Array.Empty<EffectInfo>();

        public IEnumerable<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags flags) => Array.Empty<DeviceObjectInstance>();

        /// <summary>
        /// SharpDX sends the command to the device; this stub drops it.
        /// </summary>
        public void SendForceFeedbackCommand(ForceFeedbackCommand command) { }

        public void Dispose() { }
    }

    public abstract class TypeSpecificParameters { }

    public class ConstantForce : TypeSpecificParameters
    {
        public int Magnitude { get; set; }
    }

    public class Envelope { }

    public class EffectParameters
    {
        public EffectFlags Flags { get; set; }
        public int Duration { get; set; } = -1;
        public int Gain { get; set; }
        public int SamplePeriod { get; set; }
        public int TriggerButton { get; set; } = -1;
        public int TriggerRepeatInterval { get; set; }
        public int[]? Axes { get; set; }
        public int[]? Directions { get; set; }
        public int StartDelay { get; set; }
        public Envelope? Envelope { get; set; }
        public TypeSpecificParameters? Parameters { get; set; }
    }

    /// <summary>An effect on a device that is not here: it keeps its parameters and plays nothing.</summary>
    public class Effect : IDisposable
    {
        /// <summary>
        /// SharpDX creates the effect on the device and throws if it cannot; this stub ignores the
        /// device and the GUID.
        /// </summary>
        public Effect(Joystick device, Guid effectGuid, EffectParameters parameters) => Parameters = parameters;

        public EffectParameters Parameters { get; private set; }

        public void SetParameters(EffectParameters parameters, EffectParameterFlags flags) => Parameters = parameters;

        public void Start(int iterations, EffectPlayFlags flags) { }

        public void Stop() { }

        public void Dispose() { }
    }
}
