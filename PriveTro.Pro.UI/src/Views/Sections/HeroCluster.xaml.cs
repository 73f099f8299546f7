/*
 * Clicking the profile area selects the tab whose header string is exactly "PROFILES" in the
 * nearest enclosing TabControl.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class HeroCluster : System.Windows.Controls.UserControl
{
    public HeroCluster()
    {
        InitializeComponent();
    }

    private void Profile_Click(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? p = this;
        // Walks upward and falls back to the logical parent where there is no visual one; it stops
        // at the first TabControl or when both parents are null.
        while (p is not null && p is not System.Windows.Controls.TabControl)
            p = VisualTreeHelper.GetParent(p) ?? LogicalTreeHelper.GetParent(p);

        // With no TabControl found or no matching tab, the click does nothing; non-string headers
        // never match.
        if (p is not TabControl tabs) return;
        var profiles = tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Header as string == "PROFILES");
        if (profiles is not null) tabs.SelectedItem = profiles;
    }
}
