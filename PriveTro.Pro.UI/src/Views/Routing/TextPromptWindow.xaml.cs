/*
 * Shows a label and an initial value, selected on load so typing replaces it. Only Ok_Click sets
 * DialogResult to true.
 */
using System.Windows;

namespace PriveTro.Pro.UI.Views.Routing;

/// <summary>
/// Tiny modal text prompt used by the routing editor.
/// </summary>
public partial class TextPromptWindow : System.Windows.Window
{
    public TextPromptWindow(string label, string initialValue)
    {
        InitializeComponent();
        PromptLabel.Text = label;
        Input.Text = initialValue ?? "";
        Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
    }

    /// <summary>
    /// Trims the text, so "  new  " yields "new" and null yields "".
    /// </summary>
    public string Value => Input.Text?.Trim() ?? "";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
