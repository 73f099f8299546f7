using PriveTro.Pro.Core.Services;
using Velopack;

namespace PriveTro.Pro.UI.Services;

/// <summary>
/// Velopack updates from the vendor feed on the configured channel ("stable" or "dev"). A new
/// release is downloaded in the background and applied when the app exits (Program.cs turns
/// auto-apply on startup off). A copy that is not installed by Velopack checks nothing.
/// </summary>
public sealed class UpdateService
{
    private const string FeedUrl = "https://vendor.example/updates/privetro-pro";

    private readonly UpdateManager _manager;

    /// <summary>An empty channel keeps the channel the installed release was built for.</summary>
    public UpdateService(string? channel)
    {
        _manager = new UpdateManager(FeedUrl, new UpdateOptions
        {
            ExplicitChannel = string.IsNullOrWhiteSpace(channel) ? null : channel
        });
    }

    public static bool IsInstalledApp() => new UpdateManager(FeedUrl).IsInstalled;

    /// <summary>
    /// Checks the feed and downloads a newer release. Nothing is fetched while the ELRS link is
    /// up, so an update never competes with a live car; the link is read again before the
    /// download starts.
    /// </summary>
    public async Task CheckAndDownloadAsync(Func<bool> isElrsConnected)
    {
        if (!_manager.IsInstalled || isElrsConnected()) return;
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update == null || isElrsConnected()) return;

            await _manager.DownloadUpdatesAsync(update);
            LogService.LogInfo($"Update {update.TargetFullRelease.Version} downloaded; it is applied when the app exits.");
        }
        catch (Exception ex)
        {
            LogService.LogError("Update check failed", ex);
        }
    }

    /// <summary>
    /// Hands a downloaded release to the Velopack updater, which applies it once this process
    /// has exited. The app is not restarted.
    /// </summary>
    public void ApplyPendingOnExit()
    {
        if (!_manager.IsInstalled) return;
        var pending = _manager.UpdatePendingRestart;
        if (pending == null) return;

        LogService.LogInfo($"Applying update {pending.Version} on exit.");
        _manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
    }
}
