using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using PriveTro.Pro.UI.Resources;

namespace PriveTro.Pro.UI.Services;

/// <summary>
/// UI strings from the Strings resources in the current culture. Views bind
/// <c>LocalizationService[Key]</c>; a culture change raises the indexer's change so those
/// bindings read the new language.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// The cultures the program has resources for. The first one is the fallback for an unknown
    /// saved language.
    /// </summary>
    public static IReadOnlyList<CultureInfo> SupportedCultures { get; } =
        new[] { CultureInfo.GetCultureInfo("en") };

    public CultureInfo CurrentCulture { get; private set; } = SupportedCultures[0];

    public event Action<CultureInfo>? CultureChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A key with no resource gives the key itself, so a missing string shows up in the UI
    /// instead of an empty label.
    /// </summary>
    public string this[string key] => Strings.ResourceManager.GetString(key, CurrentCulture) ?? key;

    /// <summary>The resource is a format string; args fill its {0}, {1}, ...</summary>
    public string this[string key, params object[] args] => string.Format(CurrentCulture, this[key], args);

    public void SetCulture(CultureInfo culture)
    {
        CurrentCulture = culture;
        // The crash dialogs in App read the resources with CurrentUICulture; keep it in step.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
        CultureChanged?.Invoke(culture);
    }
}
