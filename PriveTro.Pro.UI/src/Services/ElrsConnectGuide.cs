using System.Windows;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.UI.Views;

namespace PriveTro.Pro.UI.Services;

/// <summary>
/// ELRS/ExpressLRS pre-connect checklist. Call Pre-connect BEFORE opening the serial port, and
/// RX-reminder AFTER the port connect succeeds. Honors the global opt-out
/// (AppConfig.SkipElrsConnectGuide).
/// </summary>
public static class ElrsConnectGuide
{
    /// <summary>
    /// Blocking OK/Cancel prompt with the fixed ELRS instructions. Returns true when the user confirms
    /// ready (TX blinking orange, RX off) → proceed to connect; false to cancel.
    /// </summary>
    public static bool PreConnect(AppConfig? config)
    {
        // A null config counts as not opted out, so the checklist is shown.
        if (config?.SkipElrsConnectGuide == true)
            return true;

        var result = MessageBox.Show(
            "Before connecting, get the ELRS radio ready:\n\n" +
            "1. Look at the TX module LED. It must be BLINKING ORANGE (it is searching for the link).\n" +
            "   If it shows ANYTHING ELSE (solid, blue, another colour, or it went into Wi-Fi mode),\n" +
            "   just power-cycle the TX: unplug it and plug it back in, and wait for the blinking orange.\n" +
            "   A quick reboot of the TX fixes most 'won't connect' cases.\n" +
            "   Note: with no link, the TX switches to Wi-Fi config mode after about 60 seconds, so\n" +
            "   reconnect promptly once it is blinking orange.\n\n" +
            "2. The receiver (RX) in the car must be OFF / unpowered for now.\n\n" +
            "Click OK (TX blinking orange, RX off) to connect.",
            "ELRS radio - before connecting",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);
        // Closing the box or choosing Cancel both return false, so the caller must not open the
        // port.
        return result == MessageBoxResult.OK;
    }

    /// <summary>
    /// The "now reconnect the RX (power the car back on)" reminder, with its own
    /// don't-show-again checkbox. Call after the port connect succeeds — the RX was
    /// held off during connect. Returns the checkbox state; always shown unless
    /// AppConfig.SkipElrsConnectGuide is set.
    /// </summary>
    public static bool RxReminder(AppConfig? config)
    {
        // Returns false on opt-out, so the caller keeps the stored setting unchanged rather than
        // treating it as a fresh tick.
        if (config?.SkipElrsConnectGuide == true)
            return false;

        var dialog = new ElrsRxReminderWindow();
        // With no application or main window, the dialog opens without an owner.
        var owner = System.Windows.Application.Current?.MainWindow;
        // The check keeps the dialog from being made its own owner, which WPF rejects, when it has
        // become the main window itself.
        if (owner != null && owner != dialog)
            dialog.Owner = owner;
        dialog.ShowDialog();
        // The value is read after ShowDialog returns, so it reflects the checkbox however the
        // window was closed.
        return dialog.DontShowAgain;
    }
}
