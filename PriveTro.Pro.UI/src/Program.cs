/*
 * Entry point for the process. It either runs the elevated ELRS pairing helper and exits, or
 * initializes Velopack and starts the WPF App.
 */
using System;
using PriveTro.Pro.UI.Services;
using Velopack;

namespace PriveTro.Pro.UI
{
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Elevated helper mode for the ELRS pairing network fix
            if (args.Length != 0 && string.Equals(args[0], "--elrs-pair-elevated", StringComparison.OrdinalIgnoreCase))
            {
                // Returns before Velopack or WPF start, so the helper process never creates any
                // UI.
                ElrsNetworkFix.RunElevated(args);
                return;
            }

            // Velopack's startup hooks run first, and auto-apply is off, so a pending update is
            // not applied at launch.
            VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

            var app = new App();
            // Loads App.xaml resources before Run starts the message loop and raises OnStartup.
            app.InitializeComponent();
            app.Run();
        }
    }
}
