/*
 * Shows the SimHubDebugViewModel handed to it as DataContext. Closing the window disposes that
 * view model, so it must not be reused afterward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views;

public partial class SimHubDebugWindow : Window
{
    private readonly SimHubDebugViewModel _vm;

    public SimHubDebugWindow(SimHubDebugViewModel vm)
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
