/*
 * Connects the main window to the MainViewModel taken from App.GetService, passes it the native
 * window handle and focus changes, and sizes the window to the primary work area. On Loaded it
 * runs a startup sequence. First comes a legal-notice gate that can shut the app down, then two
 * calls queued at Background priority, a one-shot three-second renewal reminder, and a one-time
 * welcome dialog when not in Pro mode. Closing runs the view model's Shutdown once and logs its
 * failures. Link handlers open URIs through the shell.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both RequiresLegalAcceptance and AcceptLegalNotice receive this same value, so the
        /// version checked is the version saved on acceptance.
        /// </summary>
        private const string LegalNoticeVersion = "1.4";
        /// <summary>
        /// Loaded can fire more than once in WPF, so this keeps the welcome dialog to one showing.
        /// </summary>
        private bool _demoWelcomeShown;
        /// <summary>
        /// Set on the first Closing, so Shutdown is not run again if Closing is raised a second
        /// time.
        /// </summary>
        private bool _isClosing;

        public MainWindow()
        {
            InitializeComponent();
            // Every handler below tests `is MainViewModel`, so a null or other context just skips
            // the view-model work.
            DataContext = App.GetService<MainViewModel>();
            // SourceInitialized is the first point where the native window exists, so the handle
            // and sizing work wait for it.
            SourceInitialized += MainWindow_SourceInitialized;
            Activated += MainWindow_Activated;
            Deactivated += MainWindow_Deactivated;
            Loaded += MainWindow_Loaded;
            LogService.LogInfo($"Main window initialized. Working directory: {System.IO.Directory.GetCurrentDirectory()}");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Legal Notice Check
            if (DataContext is MainViewModel viewModel && viewModel.RequiresLegalAcceptance(LegalNoticeVersion))
            {
                // Show mandatory message
                var msgResult = MessageBox.Show(
                    viewModel.LocalizationService["LegalNoticePromptMessage"],
                    viewModel.LocalizationService["LegalNoticeTitle"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Answering Yes only opens the notice; whatever the answer, the accept prompt
                // below still follows.
                if (msgResult == MessageBoxResult.Yes)
                {
                    // Open legal notice dialog
                    viewModel.OpenLegalNoticeCommand.Execute(null);
                }

                // Show confirmation dialog that forces app to close if declined
                var confirmResult = MessageBox.Show(
                    viewModel.LocalizationService["LegalNoticeAcceptMessage"],
                    viewModel.LocalizationService["LegalNoticeTitle"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Any answer other than Yes shuts down and returns, so acceptance is not saved and
                // none of the later startup work is scheduled.
                if (confirmResult != MessageBoxResult.Yes)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // Accepted! Save current legal notice version
                viewModel.AcceptLegalNotice(LegalNoticeVersion);
            }

            // Queued at Background priority so it runs after the window has finished rendering. It
            // is queued only once the legal notice above is accepted, since the prompt's modal
            // loop would run it.
            if (DataContext is MainViewModel overlayVm)
                Dispatcher.BeginInvoke(new Action(overlayVm.AutoShowBuggyOverlay),
                    System.Windows.Threading.DispatcherPriority.Background);

            // It is queued at the same priority after the overlay call, so the dispatcher runs it
            // after that call.
            if (DataContext is MainViewModel mainVm)
                Dispatcher.BeginInvoke(new Action(mainVm.ShowWhatsNewIfUpdated),
                    System.Windows.Threading.DispatcherPriority.Background);

            // Commercial key auto-renew reminder for subscription lines.
            if (DataContext is MainViewModel { } renewVm)
            {
                // One-shot timer: the Tick handler stops it before calling the reminder, so the
                // reminder runs once, about three seconds after load.
                var renewTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3),
                };
                renewTimer.Tick += (s, _) =>
                {
                    renewTimer.Stop();
                    renewVm.ShowCommercialRenewalReminderIfDue();
                };
                renewTimer.Start();
            }

            // 2. Welcome dialog, shown once when not running in Pro mode.
            if (_demoWelcomeShown) return;
            // A missing view model or Pro mode returns without setting the flag, and the flag is
            // set before ShowDialog so a Loaded raised during the modal loop cannot open a second
            // dialog.
            if (DataContext is not MainViewModel vm2 || vm2.IsPro) return;

            _demoWelcomeShown = true;
            var dialog = new DemoWelcomeWindow
            {
                Owner = this,
                DataContext = vm2,
            };
            _ = dialog.ShowDialog();
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;

            if (DataContext is MainViewModel viewModel)
            {
                // Exceptions from Shutdown are logged and swallowed so the window still closes.
                try
                {
                    viewModel.Shutdown();
                }
                catch (Exception ex)
                {
                    LogService.LogError("Error during MainViewModel shutdown", ex);
                }
            }
        }

        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // The handle is available here because SourceInitialized is raised after the
                // native window is created.
                var handle = new WindowInteropHelper(this).Handle;
                viewModel.SetInputWindowHandle(handle);
            }

            // Clamp to the primary monitor's work area so the
            // bottom of telemetry/footer panel is not cut off at any
            // resolution.
            FitToWorkAreaHeight();
        }

        /// <summary>
        /// The window always takes the work area's full height and top. Width is capped to the work
        /// area, and the window is centred horizontally. With a work area 1920 wide at Left 0, a
        /// 2000 width becomes 1920 at Left 0, while a 1200 width gets Left (1920 − 1200) / 2 = 360.
        /// </summary>
        private void FitToWorkAreaHeight()
        {
            try
            {
                var wa = SystemParameters.WorkArea;
                Top = wa.Top;
                Height = wa.Height;
                if (Width > wa.Width) Width = wa.Width;
                Left = wa.Left + (wa.Width - Width) / 2;
            }
            catch { /* ignore — keeps XAML defaults */ }
        }

        private void MainWindow_Activated(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // Activation reports focus as true, and Deactivated below reports false.
                viewModel.SetWindowFocusState(true);
            }
        }

        private void MainWindow_Deactivated(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.SetWindowFocusState(false);
            }
        }

        private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URI with its default handler rather than
                // run it as a program. Failures are logged, and Handled is set either way.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.LogError("Unable to open hyperlink", ex);
            }
            e.Handled = true;
        }

        private void FooterLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Same as Link_RequestNavigate apart from the log message.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogService.LogError("Unable to open footer hyperlink", ex);
            }
            e.Handled = true;
        }

        /// <summary>
        /// A single static instance shared by every MainWindow, with no state of its own.
        /// </summary>
        public static readonly System.Windows.Input.ICommand OpenProductPageCommand =
            new OpenProductPageCommandImpl();

        private class OpenProductPageCommandImpl : System.Windows.Input.ICommand
        {
            /// <summary>
            /// CanExecute always returns true, so the event is never raised and its accessors do
            /// nothing.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter)
            {
                try
                {
                    // Opens the fixed product page through the shell, and a failure is only
                    // logged.
                    Process.Start(new ProcessStartInfo("https://shop.example/product/privetro-pro/")
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Core.Services.LogService.LogError("Unable to open product page hyperlink", ex);
                }
            }
        }
    }
}
