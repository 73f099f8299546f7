/*
 * Bootstraps the WPF application and keeps it alive through failures. OnStartup builds a generic
 * host: the device, telemetry and configuration services are singletons and the view models are
 * transient. It then sets the UI culture, starts the video link listener, begins a background
 * update check and launches a thread that measures how long the UI thread takes to respond.
 * Dispatcher exceptions are logged and swallowed, with a dialog shown at most every 30 seconds.
 * AppDomain exceptions are logged, may show a dialog, and then trigger shutdown. On exit, a
 * pending update is applied before the host is disposed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.Core.Services.Telemetry;
using PriveTro.Pro.UI.Resources;
using PriveTro.Pro.UI.Services;
using PriveTro.Pro.UI.ViewModels;

namespace PriveTro.Pro.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until OnStartup builds it. OnExit uses null-conditionals for that reason, and
        /// GetService fails if it is called earlier.
        /// </summary>
        private IHost _host;
        /// <summary>
        /// Starts at MinValue so the first UI error always passes the 30-second check and shows its
        /// dialog.
        /// </summary>
        private DateTime _lastUiErrorDialogUtc = DateTime.MinValue;

        public App()
        {
            // Both handlers are attached in the constructor, so exceptions raised during OnStartup
            // already reach them.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            _host = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<LocalizationService>();
                    services.AddSingleton<ConfigService>();
                    services.AddSingleton<DirectInputService>();
                    services.AddSingleton<ElrsService>();
                    services.AddSingleton<PhysicsService>();
                    services.AddSingleton<InputReadingService>();
                    services.AddSingleton<ConnectionStatusService>();
                    services.AddSingleton<ITelemetryDecoder, MavlinkPrivetroDecoder>();
                    services.AddSingleton<TelemetryReceiverService>();
                    services.AddSingleton<TrueFeelSimHubBridge>();
                    services.AddSingleton<VideoLinkStatusService>();
                    // The factory runs once, so AppConfig is whatever object ConfigService.Config
                    // held at its first request, and every consumer shares it.
                    services.AddSingleton<AppConfig>(provider => provider.GetRequiredService<ConfigService>().Config);

                    // Transient registration returns a new view model on each resolution, so
                    // windows never share wizard or monitor state.
                    services.AddTransient<MainViewModel>();
                    services.AddTransient<AutoCalibrationViewModel>();
                    services.AddTransient<BuggyCalibrationViewModel>();
                    services.AddTransient<BuggyOverlayViewModel>();
                    services.AddTransient<TrueFeelDebugViewModel>();
                    services.AddTransient<TelemetryMonitorViewModel>();
                })
                .Build();

            // Sets the culture before any service or view model reads localized strings.
            _host.Services.GetRequiredService<LocalizationService>().SetCulture(CultureInfo.CurrentUICulture);

            // A failure to start the video link listener is logged and startup continues without
            // it.
            try
            {
                _host.Services.GetRequiredService<VideoLinkStatusService>().Start(VideoLinkStatusService.DefaultListenIp, VideoLinkStatusService.DefaultListenPort);
            }
            catch (Exception ex)
            {
                LogService.LogError("VideoLinkStatusService failed to start", ex);
            }

            // Check for updates in the background; the ELRS link state is passed along
            var updateChannel = _host.Services.GetRequiredService<AppConfig>().UpdateChannel;
            var elrsForUpdate = _host.Services.GetRequiredService<ElrsService>();
            // Runs without being awaited. The connection state is passed as a lambda so the update
            // service reads IsConnected when it checks, not as it was at startup.
            Task.Run(() => new UpdateService(updateChannel).CheckAndDownloadAsync(() => elrsForUpdate.IsConnected));

            StartUiStallWatchdog();
            base.OnStartup(e);
        }

        private void StartUiStallWatchdog()
        {
            var dispatcher = Dispatcher;
            var thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        var stopwatch = Stopwatch.StartNew();
                        var done = new ManualResetEventSlim(false);
                        // Queues a Background-priority callback, which runs only after the
                        // dispatcher has cleared higher-priority work. The elapsed time therefore
                        // measures the UI backlog.
                        dispatcher.InvokeAsync(() => done.Set(), DispatcherPriority.Background);
                        // The wait is capped at 10 s, so a fully hung UI is reported as about
                        // 10000 ms each cycle instead of blocking the watchdog forever.
                        done.Wait(10000);
                        stopwatch.Stop();

                        // A probe taking 450 ms is logged, while one taking 250 ms is not.
                        if (stopwatch.ElapsedMilliseconds > 300)
                        {
                            LogService.LogThrottled("uistall", $"UI thread unresponsive for ~{stopwatch.ElapsedMilliseconds} ms", 1);
                        }
                    }
                    catch
                    {
                    }

                    // Pauses 300 ms between probes, so an idle UI is checked about three times a
                    // second.
                    Thread.Sleep(300);
                }
            })
            {
                // A background thread, so it does not keep the process alive after the UI shuts
                // down.
                IsBackground = true,
                Name = "UiStallWatchdog"
            };
            thread.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // If the host was never built, the channel is null and UpdateService is still
                // constructed with it.
                string updateChannel = _host?.Services.GetService<AppConfig>()?.UpdateChannel;
                // Exceptions here are swallowed so that the host is still disposed and exit
                // completes.
                new UpdateService(updateChannel).ApplyPendingOnExit();
            }
            catch
            {
            }

            // Disposed only after the update step, because that step reads AppConfig from the
            // host.
            _host?.Dispose();
            base.OnExit(e);
        }

        public static T GetService<T>() where T : class
        {
            // Casts Current to App and reads its host, so it works only after OnStartup has built
            // that host.
            return ((App)Current)._host.Services.GetRequiredService<T>();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogService.LogError("Unhandled UI Exception (recovered, app keeps running)", e.Exception);
            // Marking the exception handled keeps the dispatcher and the application running.
            e.Handled = true;

            // Show the error dialog at most once every 30 seconds
            var now = DateTime.UtcNow;
            // Example: an error 10 s after the last dialog is only logged, while one 31 s after
            // shows a new dialog. The timestamp moves only when a dialog is shown.
            if ((now - _lastUiErrorDialogUtc).TotalSeconds < 30d)
            {
                return;
            }
            _lastUiErrorDialogUtc = now;

            // Each string falls back to English text when the resource lookup returns null.
            MessageBox.Show(
                Strings.ResourceManager.GetString("ApplicationUnexpectedErrorMessage", CultureInfo.CurrentUICulture) ?? "An unexpected error occurred. Please check the 'application.log' file for details.",
                Strings.ResourceManager.GetString("ApplicationErrorTitle", CultureInfo.CurrentUICulture) ?? "Application Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject can be a non-Exception object; in that case null is passed to the
            // logger.
            LogService.LogError("Unhandled AppDomain Exception", e.ExceptionObject as Exception);

            // The dialog is shown only when the faulting thread is the UI thread.
            if (Current != null && Current.Dispatcher.Thread == Thread.CurrentThread)
            {
                MessageBox.Show(
                    Strings.ResourceManager.GetString("ApplicationUnhandledErrorMessage", CultureInfo.CurrentUICulture) ?? "An unhandled application error occurred. Please check the 'application.log' file for details.",
                    Strings.ResourceManager.GetString("ApplicationErrorTitle", CultureInfo.CurrentUICulture) ?? "Application Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            LogService.LogInfo("Application is shutting down due to an unhandled exception.");
            // The process is terminating anyway, so this is a best-effort clean shutdown. It runs
            // on the UI thread, which owns the application, whichever thread faulted.
            Current.Dispatcher.Invoke(() => Current.Shutdown());
        }
    }
}
