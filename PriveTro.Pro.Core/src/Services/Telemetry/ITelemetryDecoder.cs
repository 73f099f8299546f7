/*
 * A decoder turns one datagram into frames, which it writes into an array the caller supplies.
 */
using System;
using PriveTro.Pro.Core.Models;

namespace PriveTro.Pro.Core.Services.Telemetry
{
    public interface ITelemetryDecoder
    {
        string Name { get; }
        int Decode(ReadOnlySpan<byte> datagram, TelemetryFrame[] output);
        void Reset();
    }
}
