/*
 * Code-behind only loads the XAML layout and has no logic.
 */
using System.Windows.Controls;

namespace PriveTro.Pro.UI.Views.Sections;

public partial class ArmingOverlay : UserControl
{
    public ArmingOverlay()
    {
        InitializeComponent();
    }
}
