/*
 * Models one edge between two connectors; constructing it marks both endpoints as connected, and
 * nothing in this class clears that flag afterwards.
 */
namespace PriveTro.Pro.UI.ViewModels.Routing;

/// <summary>Одно ребро (Source→Target).</summary>
public sealed class RoutingConnectionViewModel
{
    public RoutingConnectionViewModel(RoutingConnectorViewModel source, RoutingConnectorViewModel target)
    {
        Source = source;
        Target = target;
        Source.IsConnected = true;
        Target.IsConnected = true;
    }

    public RoutingConnectorViewModel Source { get; }
    public RoutingConnectorViewModel Target { get; }
}
