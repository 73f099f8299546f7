/*
 * Builds the user's import choice for a ProfileFile: which parts to bring in, and whether they
 * become a new profile or overwrite the active one. The constructor fills in the localized texts
 * and picks the default target. It then runs Setup for each of the six part checkboxes, and Setup
 * uses ProfileExchange.Has to disable and untick parts the file lacks, storing each ImportPart in
 * the box's Tag. Ok_Click reads those Tags back into SelectedParts, so that list stays empty
 * unless OK was clicked. ImportAsNew reads the radio state live.
 */
using System.Collections.Generic;
using System.Windows;
using PriveTro.Pro.Core.Services;
using PriveTro.Pro.UI.Services;

namespace PriveTro.Pro.UI.Views;

/// <summary>What the user wants to bring in when importing a profile
/// file, and (when there are enough of them) whether to replace the active
/// profile or add a new one. The file decides what is even on offer.</summary>
public partial class ImportProfileWindow : Window
{
    /// <summary>True = add the parts as a new profile, false = overwrite the active.</summary>
    public bool ImportAsNew => AsNew.IsChecked == true;

    /// <summary>The parts the user ticked.</summary>
    public List<ImportPart> SelectedParts { get; } = new();

    public ImportProfileWindow(
        ProfileFile file,
        string fileName,
        string newName,
        string activeName,
        bool canAddProfile,
        LocalizationService loc)
    {
        InitializeComponent();

        Title = loc["ImportWinTitle"];
        TitleText.Text = loc["ImportWinTitle"];
        FileText.Text = loc["ImportFrom", fileName];
        TargetText.Text = loc["ImportTarget"];
        // Without room for another profile, the "as new" option shows a text without the new name
        // and is disabled. Overwrite is then preselected instead, so exactly one target is always
        // checked.
        AsNew.Content = canAddProfile
            ? loc["ImportAsNew", newName]
            : loc["ImportAsNewFull"];
        AsNew.IsEnabled = canAddProfile;
        Overwrite.Content = loc["ImportOverwrite", activeName];
        (canAddProfile ? AsNew : Overwrite).IsChecked = true;

        WhatText.Text = loc["ImportWhat"];
        CalibWarn.Text = loc["ImportPartCalibWarn"];
        OkBtn.Content = loc["ImportOk"];
        CancelBtn.Content = loc["ImportCancel"];

        // Controls, driving FFB and notes start ticked when present, while calibration, driving
        // options and PC settings start unticked even when the file has them.
        Setup(PartControls, loc["ImportPartControls"], true,
            file, ImportPart.Controls, loc);
        Setup(PartDriving, loc["ImportPartDriving"], true,
            file, ImportPart.DrivingFfb, loc);
        Setup(PartCalib, loc["ImportPartCalib"], false,
            file, ImportPart.BuggyCalibration, loc);
        Setup(PartNotes, loc["ImportPartNotes"], true,
            file, ImportPart.Notes, loc);
        Setup(PartOptions, loc["ImportPartOptions"], false,
            file, ImportPart.DrivingOptions, loc);
        Setup(PartPc, loc["ImportPartPc"], false,
            file, ImportPart.PcSettings, loc);
    }

    /// <summary>
    /// A part missing from the file gets the "not in file" suffix, is disabled and is unchecked
    /// even when defaultOn is true. For example, Notes absent gives IsChecked false and IsEnabled
    /// false. The Tag set here is what Ok_Click turns back into an ImportPart.
    /// </summary>
    private static void Setup(
        System.Windows.Controls.CheckBox box,
        string text,
        bool defaultOn,
        ProfileFile file,
        ImportPart part,
        LocalizationService loc)
    {
        bool inFile = ProfileExchange.Has(file, part);
        box.Content = new System.Windows.Controls.TextBlock
        {
            Text = inFile ? text : text + " " + loc["ImportNotInFile"],
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 480,
        };
        box.IsEnabled = inFile;
        box.IsChecked = inFile && defaultOn;
        box.Tag = part;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // This array's order is the order of SelectedParts, and the Tag pattern skips any box
        // whose Tag is not an ImportPart.
        foreach (var box in new[] { PartControls, PartDriving, PartCalib,
                                    PartNotes, PartOptions, PartPc })
        {
            if (box.IsChecked == true && box.Tag is ImportPart p)
                SelectedParts.Add(p);
        }
        // Setting DialogResult closes a window opened with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
