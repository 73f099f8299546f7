/*
 * Binds a TelemetryMonitorViewModel passed in as DataContext. The window takes ownership and
 * disposes that view model in OnClosed.
 */
using System;
using System.Windows;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views;

public partial class TelemetryMonitorWindow : Window
{
    private readonly TelemetryMonitorViewModel _vm;

    public TelemetryMonitorWindow(TelemetryMonitorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = _vm;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _vm?.Dispose();
        base.OnClosed(e);
    }
}
