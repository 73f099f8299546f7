/*
 * Eight named parts, Controls through AppSettings, whose declaration order gives them the values 0
 * to 7.
 */
namespace PriveTro.Pro.Core.Services
{
    public enum ImportPart
    {
        Controls,
        DrivingFfb,
        BuggyCalibration,
        Notes,
        DrivingOptions,
        PcSettings,
        DevicesAndElrs,
        AppSettings
    }
}
