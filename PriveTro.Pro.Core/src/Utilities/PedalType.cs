/*
 * Three pedal sensor kinds; Potentiometer is zero, so it is the default.
 */
namespace PriveTro.Pro.Core.Utilities
{
    public enum PedalType { Potentiometer, LoadCell, Hall }
}
