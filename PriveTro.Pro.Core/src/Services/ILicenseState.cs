/*
 * Only a read-only Pro-version flag is declared here, for implementers to supply; nothing in this
 * interface can set or change it.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using SharpDX.DirectInput;
using System.IO.Ports;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriveTro.Pro.Core.Services
{
    public interface ILicenseState
    {
        bool IsProVersion { get; }
    }
}
