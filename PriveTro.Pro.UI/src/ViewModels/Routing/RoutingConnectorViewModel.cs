/*
 * Describes one node port: direction, owner and title are plain properties, while Anchor and
 * IsConnected raise change notifications when set to a different value.
 */
using System.Windows;

namespace PriveTro.Pro.UI.ViewModels.Routing;

public partial class RoutingConnectorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public bool IsOutput { get; set; }
    public RoutingNodeViewModel? Owner { get; set; }
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private Point _anchor;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isConnected;
    public string Title { get; set; } = "";
}
