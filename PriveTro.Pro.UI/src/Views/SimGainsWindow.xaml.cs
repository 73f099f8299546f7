/*
 * Dialog that initializes its XAML and closes on its Close button.
 */
using System.Windows;

namespace PriveTro.Pro.UI.Views;

public partial class SimGainsWindow : Window
{
    public SimGainsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
