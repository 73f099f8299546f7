/*
 * Decides whether the MOZA reader should try to connect. The answer is true if any process name
 * contains MozaAeroCenter, or else if a present device's instance ID, read through SetupAPI,
 * contains a string from _mozaDeviceIds. A failed enumeration also answers true, so only a
 * completed search that finds nothing returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PriveTro.Pro.Core.Services;

internal static class MozaProcessWatcher
{
    /// <summary>
    /// These flags select only devices that are currently present, across all setup classes;
    /// combined they are 0x6.
    /// </summary>
    private const int DIGCF_PRESENT = 0x0002;
    private const int DIGCF_ALLCLASSES = 0x0004;

    /// <summary>
    /// CharSet.Unicode binds the wide-character export and marshals Enumerator as UTF-16.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        IntPtr ClassGuid,
        string Enumerator,
        IntPtr hwndParent,
        int Flags
    );

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr DeviceInfoSet,
        int MemberIndex,
        ref SPDRP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(
        IntPtr DeviceInfoSet,
        ref SPDRP_DEVINFO_DATA DeviceInfoData,
        StringBuilder DeviceInstanceId,
        int DeviceInstanceIdSize,
        out int RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    /// <summary>
    /// Mirrors SP_DEVINFO_DATA with sequential layout. cb must hold the struct's own size, which
    /// differs between 32- and 64-bit processes because of Reserved.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SPDRP_DEVINFO_DATA
    {
        public int cb;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }


    public static bool IsMozaAppRunning()
    {
        try
        {
            // Fast path: process name check
            if (IsMozaProcessRunning()) return true;

            // Fallback: look for a MOZA device among the present devices
            return HasMozaDeviceInterface();
        }
        catch
        {
            return true; // Enumeration failure should not block the connection attempt either
        }
    }

    private static bool IsMozaProcessRunning()
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Matches a substring, case-insensitively, after removing ".exe" wherever it
                // occurs in the name.
                string name = process.ProcessName.Replace(".exe", string.Empty);
                if (name.IndexOf("MozaAeroCenter", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
                // Process may be removed during enumeration, or inaccessible.
            }
            finally
            {
                // This runs even when the match returns true, so every Process inspected is
                // disposed.
                process.Dispose();
            }
        }

        return false;
    }

    // Hardware presence check via SetupAPI device instance IDs
    private static bool HasMozaDeviceInterface()
    {
        var instanceIds = GetDeviceInstanceIds();
        // A failed device enumeration counts as present, matching the true answer IsMozaAppRunning
        // gives on errors.
        if (instanceIds == null)
            return true;

        foreach (var instId in instanceIds)
        {
            foreach (var deviceId in _mozaDeviceIds)
            {
                // The lowercase entry also matches case-insensitively, so any ID containing 346E
                // anywhere matches, including every ID the first entry matches.
                if (instId.IndexOf(deviceId, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
        }

        return false;
    }

    internal static List<string>? GetDeviceInstanceIds()
    {
        var hDevInfo = SetupDiGetClassDevs(
            IntPtr.Zero,
            parameters.ik.cc(),
            IntPtr.Zero,
            DIGCF_PRESENT | DIGCF_ALLCLASSES);

        // SetupDiGetClassDevs reports failure as INVALID_HANDLE_VALUE (-1); zero is also rejected.
        if (hDevInfo == IntPtr.Zero || hDevInfo == new IntPtr(-1))
            return null;

        try
        {
            var result = new List<string>();
            var devInfo = new SPDRP_DEVINFO_DATA { cb = Marshal.SizeOf<SPDRP_DEVINFO_DATA>() };
            var sb = new StringBuilder(512);

            // Enumeration stops at the first index for which SetupDiEnumDeviceInfo returns false,
            // normally just past the last device.
            for (int i = 0; SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfo); i++)
            {
                sb.Clear();
                // An ID that does not fit the 512-character buffer makes the call fail and is
                // skipped rather than truncated.
                if (SetupDiGetDeviceInstanceId(hDevInfo, ref devInfo, sb, sb.Capacity, out _))
                    result.Add(sb.ToString());
            }

            return result;
        }
        finally
        {
            // The device list handle is freed even if building the list throws.
            SetupDiDestroyDeviceInfoList(hDevInfo);
        }
    }

    private static readonly string[] _mozaDeviceIds = { "VID_346E", "346e" };
}
