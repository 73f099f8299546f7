using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using PriveTro.Pro.Core.Models;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Free text per buggy profile (what you changed, why, results per track). Stored in the buggy
    /// profile and saved with the config; limited to 4000 characters.
    /// </summary>
    public string ProfileNotes
    {
        // Null notes read as empty, so the binding never sees null.
        get => _config.CurrentBuggyProfile.Notes ?? string.Empty;
        set
        {
            string text = value ?? string.Empty;
            // Text beyond 4000 characters is cut silently. The comparison uses the truncated text,
            // so pasting over-long text again does not trigger another save.
            if (text.Length > 4000) text = text.Substring(0, 4000); // keep the config file small
            if (_config.CurrentBuggyProfile.Notes == text) return;
            _config.CurrentBuggyProfile.Notes = text;
            _configService.Save();
            OnPropertyChanged(nameof(ProfileNotes));
        }
    }
}
