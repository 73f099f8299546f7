/*
 * Declares helper types for the main view model: a private set of safety states, a snapshot of
 * steering, throttle and brake curve settings, and a read-only profile list entry.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nodify;
using PriveTro.Pro.Core;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private enum SafetyState
    {
        Disconnected,
        Live,
        PropulsionFailsafe,
        LinkRecovering,
        ThrottleSafetyHold,
        WaitingForArming
    }

    /// <summary>
    /// As a readonly record struct, two snapshots compare equal when all five values match.
    /// </summary>
    private readonly record struct InputCurveSnapshot(
        double SteeringExpo,
        double ThrottleExpo,
        double BrakeExpo,
        double ThrottleDeadZone,
        double BrakeDeadZone);
}

public sealed class ProfileListItem
{
    public int Index { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when no name is given at construction.
    /// </summary>
    public string Name { get; init; } = "";

    public bool IsActive { get; init; }
}
