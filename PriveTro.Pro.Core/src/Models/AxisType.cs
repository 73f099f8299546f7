/*
 * Two axis kinds are named here; Standard has the value zero, so an unset AxisType means Standard.
 */
namespace PriveTro.Pro.Core.Models
{
    public enum AxisType
    {
        Standard,
        XboxTrigger
    }
}
