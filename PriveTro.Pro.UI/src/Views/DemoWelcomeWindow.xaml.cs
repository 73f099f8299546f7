/*
 * A modal welcome dialog. Its hyperlinks open in the system's default handler, and OK closes it
 * with a true result. Each link handler passes its own log message to a shared opener.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.UI.Views
{
    public partial class DemoWelcomeWindow : Window
    {
        public DemoWelcomeWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// UseShellExecute hands the URL to the operating system's default handler instead of
        /// starting it as a program. A failure is logged, not thrown.
        /// </summary>
        private static void OpenUrl(string url, string logContext)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.LogError(logContext, ex);
            }
        }

        private void ProductLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.AbsoluteUri, "Unable to open product hyperlink from demo welcome window");
            // Marking the event handled stops WPF from attempting its own navigation.
            e.Handled = true;
        }

        private void DiscordLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.AbsoluteUri, "Unable to open Discord hyperlink from demo welcome window");
            e.Handled = true;
        }

        private void WebsiteLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            OpenUrl(e.Uri.AbsoluteUri, "Unable to open website hyperlink from demo welcome window");
            e.Handled = true;
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Makes ShowDialog return true; setting DialogResult is valid only when the window was
            // shown modally.
            DialogResult = true;
            Close();
        }
    }
}
