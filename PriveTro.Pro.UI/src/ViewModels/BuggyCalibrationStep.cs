namespace PriveTro.Pro.UI.ViewModels
{
    /// <summary>
    /// Étapes du wizard de calibration des buggys.
    /// </summary>
    public enum BuggyCalibrationStep
    {
        /// <summary>
        /// The declared order follows the buggy wizard sequence: safety, steering, then throttle.
        /// </summary>
        Welcome,
        SafetyConfirmation,
        SteeringCenter,
        SteeringMinLeft,
        SteeringMaxRight,
        ThrottleNeutral,
        ThrottleMax,
        ThrottleMin,
        Complete
    }
}
