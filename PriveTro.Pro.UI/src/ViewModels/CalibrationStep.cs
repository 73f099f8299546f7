/*
 * Lists the calibration wizard's steps in declared order: steering, throttle, brake, shift
 * buttons, six auxiliary buttons, then completion. The converters map these values to button
 * labels and question visibility.
 */
namespace PriveTro.Pro.UI.ViewModels
{
    public enum CalibrationStep
    {
        Welcome,
        DetectingSteering,
        CenterSteering,
        TurnLeftMax,
        Turn90ForVisual,
        TestingSteering,
        DetectingThrottle,
        SettingThrottleMin,
        SettingThrottleMax,
        TestingThrottle,
        DetectingBrake,
        SettingBrakeMin,
        SettingBrakeMax,
        TestingBrake,
        ConfiguringShiftButtons,
        DetectingAux1,
        DetectingAux2,
        DetectingAux3,
        DetectingAux4,
        DetectingAux5,
        DetectingAux6,
        Complete
    }
}
