/*
 * Dialog collecting the two uninstall choices; the Uninstall button sets DialogResult to true,
 * which closes it and lets StartInteractiveAsync read both checkboxes.
 */
using System.Windows;

namespace TalneVio.App;

/// <summary>
/// The window merely returns the human choice.
/// </summary>
public partial class UninstallWindow : Window
{
    public UninstallWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// An unchecked or indeterminate box counts as false.
    /// </summary>
    public bool RemoveMinecraftCodeBuilderData => RemoveMcbDataCheckBox.IsChecked == true;

    public bool CleanupManagedConnection => CleanupManagedConnectionCheckBox.IsChecked == true;

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
