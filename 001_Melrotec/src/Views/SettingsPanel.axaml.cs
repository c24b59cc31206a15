/*
 * Code-behind for the settings panel; it only loads its markup.
 */
using Avalonia.Controls;

namespace Melrotec.Views;

public partial class SettingsPanel : UserControl
{
    public SettingsPanel() => InitializeComponent();
}
