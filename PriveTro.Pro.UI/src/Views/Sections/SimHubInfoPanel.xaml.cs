/*
 * Loads its XAML layout and opens hyperlink targets through the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows.Navigation;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class SimHubInfoPanel : System.Windows.Controls.UserControl
{
    public SimHubInfoPanel()
    {
        InitializeComponent();
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Launch failures are swallowed, and the event is still marked handled.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* ignore */ }
        e.Handled = true;
    }
}
