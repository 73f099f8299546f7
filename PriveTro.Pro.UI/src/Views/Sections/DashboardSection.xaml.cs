/*
 * Code-behind only loads the XAML layout; the section adds no event handlers or logic of its own.
 */
using System.Windows;
using System.Windows.Media.Animation;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;
using PriveTro.Pro.UI.Views.Sections;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class DashboardSection : System.Windows.Controls.UserControl
{
    public DashboardSection()
    {
        InitializeComponent();
    }
}
