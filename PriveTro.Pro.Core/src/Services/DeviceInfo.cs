/*
 * A plain holder pairing a device name with a Guid string; both start empty rather than null.
 */
using System;

namespace PriveTro.Pro.Core.Services
{
    public class DeviceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Guid {  get; set; } = string.Empty;
    }
}
