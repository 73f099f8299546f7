using System;
using System.Windows;
using System.Windows.Threading;

namespace PriveTro.Pro.UI.Views;

/// <summary>
/// Usage notice with a 15-second countdown on the button before the window closes.
/// </summary>
public partial class UsageWarningWindow : Window
{
    // Intentionally generous so it reads as a pause, not a blink.
    private const int CountdownSeconds = 15;

    /// <summary>
    /// Null while no countdown runs; OkButton_Click uses that to ignore a second click once the
    /// countdown has started.
    /// </summary>
    private DispatcherTimer? _countdown;
    private string _closingFormat = "Closing in {0}…";
    private int _remaining = CountdownSeconds;
    private bool _allowClose;

    public UsageWarningWindow()
    {
        InitializeComponent();

        // The window is sized to three quarters of the primary screen and centred on it, e.g.
        // 1920x1080 gives 1440x810 at Left 240, Top 135.
        Width = SystemParameters.PrimaryScreenWidth * 0.75;
        Height = SystemParameters.PrimaryScreenHeight * 0.75;
        Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
        Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;

        // Text is localized; fall back silently to the English in the XAML.
        try
        {
            var loc = App.GetService<PriveTro.Pro.UI.Services.LocalizationService>();
            if (loc is not null)
            {
                TitleText.Text = loc["UsageWarnTitle"];
                BodyText.Text = loc["UsageWarnBody"];
                ContactText.Text = loc["UsageWarnContact"];
                LegitText.Text = loc["UsageWarnLegit"];
                OkButton.Content = loc["UsageWarnOk"];
                _closingFormat = loc["UsageWarnClosing"];
            }
        }
        catch { /* keep the English defaults */ }

        // Block the window's [X] until the countdown has finished.
        Closing += OnClosing;
    }

    /// <summary>
    /// Cancels every close, including the [X] and Alt+F4, until the countdown tick sets
    /// _allowClose.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose) e.Cancel = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        if (_countdown is not null) return; // already ticking — ignore extra clicks

        OkButton.IsEnabled = false;
        // The button shows the full count first, then each tick shows one less; 15 ticks of one
        // second pass before Close runs.
        _remaining = CountdownSeconds;
        OkButton.Content = string.Format(_closingFormat, _remaining);

        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) =>
        {
            _remaining--;
            if (_remaining <= 0)
            {
                // The timer is stopped and _allowClose is set before Close, so OnClosing lets this
                // close through.
                _countdown.Stop();
                _countdown = null;
                _allowClose = true;
                Close();
            }
            else
            {
                OkButton.Content = string.Format(_closingFormat, _remaining);
            }
        };
        _countdown.Start();
    }
}
