// Stand-in for the wheel-base vendor's SDK (its managed wrapper over MozaSDKManager.dll), which is
// not published for this machine. No wheel base is attached here: installing the SDK succeeds,
// reads answer with the SDK's own "connection closed" error code, and force feedback does nothing.
namespace mozaAPI
{
    public enum ERRORCODE { SUCCESS, HID_CONNECTION_CLOSE, MANAGER_IS_NOT_INIT }

    public enum GEAR { Unknow }

    public class HIDButton
    {
        public bool Pressed { get; set; }

        public bool IsPressed() => Pressed;
    }

    public class HIDData
    {
        public float fSteeringWheelAngle = float.NaN;
        public short throttle, brake, clutch, handbrake;
        public GEAR shift = GEAR.Unknow;
        public HIDButton[]? buttons;
    }

    /// <summary>A constant-force effect with no device behind it.</summary>
    public class ETConstantForce
    {
        public int Magnitude { get; private set; }

        public void start() { }

        public void stop() { }

        public void setMagnitude(int magnitude) => Magnitude = magnitude;
    }

    public static class mozaAPI
    {
        private static bool _installed;

        public static void installMozaSDK() => _installed = true;

        public static void removeMozaSDK() => _installed = false;

        public static HIDData getHIDData(ref ERRORCODE err)
        {
            err = _installed ? ERRORCODE.HID_CONNECTION_CLOSE : ERRORCODE.MANAGER_IS_NOT_INIT;
            return new HIDData();
        }

        public static ETConstantForce? createWheelbaseETConstantForce(nint windowHandle, ref ERRORCODE err)
        {
            err = _installed ? ERRORCODE.HID_CONNECTION_CLOSE : ERRORCODE.MANAGER_IS_NOT_INIT;
            return null;
        }

        public static void stopForceFeedback() { }
    }
}
