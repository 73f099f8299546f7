/*
 * Loads its XAML layout and opens hyperlink targets through the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class ConnectionTools : System.Windows.Controls.UserControl
{
    public ConnectionTools()
    {
        InitializeComponent();
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Launch failures are swallowed, and the event is still marked handled, so the navigation
        // request goes no further.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { /* ignore */ }
        e.Handled = true;
    }
}
