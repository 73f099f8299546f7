using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;

namespace PriveTro.Pro.Core.Tests;

public class UsageMonitorServiceTests
{
    /// <summary>Licence state handed to the monitor; the monitor only meters and warns for Pro.</summary>
    private sealed class LicenseState(bool pro) : ILicenseState
    {
        public bool IsProVersion => pro;
    }

    private static AppConfig ConfigWithDays(params double[] minutes)
    {
        var cfg = new AppConfig();
        for (int i = 0; i < minutes.Length; i++)
            cfg.UsageDailyMinutes[$"2026-01-{i + 1:00}"] = minutes[i];
        return cfg;
    }

    private static int WarningsOnConnect(AppConfig cfg, bool pro, bool commercial)
    {
        var monitor = new UsageMonitorService(cfg, () => { }, new LicenseState(pro), () => commercial);
        int warnings = 0;
        monitor.WarningRequested += () => warnings++;
        monitor.SetConnected(true);
        return warnings;
    }

    [Fact]
    public void FourLongDaysRaiseOneWarningPerCooldown()
    {
        var cfg = ConfigWithDays(120, 130, 200, 121);
        int saves = 0;
        var monitor = new UsageMonitorService(cfg, () => saves++, new LicenseState(true), () => false);
        int warnings = 0;
        monitor.WarningRequested += () => warnings++;

        monitor.SetConnected(true);
        Assert.Equal(1, warnings);

        monitor.Tick();
        monitor.SetConnected(false);
        monitor.SetConnected(true);
        Assert.Equal(1, warnings);
        // Disconnecting saves the record with a fresh integrity hash.
        Assert.True(saves >= 1);
        Assert.NotEqual(new AppConfig().UsageIntegrityHash, cfg.UsageIntegrityHash);
    }

    [Fact]
    public void NoWarningOutsideTheRule()
    {
        // Days count, not minutes: three long days and one very long day fall short.
        Assert.Equal(0, WarningsOnConnect(ConfigWithDays(120, 130, 119.9, 600), pro: true, commercial: false));
        // A commercial licence or a non-Pro edition switches the rule off.
        Assert.Equal(0, WarningsOnConnect(ConfigWithDays(120, 130, 200, 121), pro: true, commercial: true));
        Assert.Equal(0, WarningsOnConnect(ConfigWithDays(120, 130, 200, 121), pro: false, commercial: false));
    }
}
