/*
 * Code-behind only loads the XAML layout and adds no logic.
 */
using System.Windows;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class HeaderBar : System.Windows.Controls.UserControl
{
    public HeaderBar()
    {
        InitializeComponent();
    }
}
