/*
 * Five vehicle states; Nominal has the value zero, so it is the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriveTro.Pro.Core.Services.Telemetry
{
    public enum VehicleState
    {
        Nominal,
        Drift,
        Wheelie,
        Airborne,
        WheelieLifting
    }
}
