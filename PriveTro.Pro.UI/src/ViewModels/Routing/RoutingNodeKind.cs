/*
 * Distinguishes the three kinds of routing node: input, mixer and output.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveTro.Pro.UI.ViewModels.Routing;

public enum RoutingNodeKind
{
    Input,
    Mixer,
    Output
}
