/*
 * Avalonia user control with no logic; its content comes from its XAML markup.
 */
using Avalonia.Controls;

namespace Melrotec.Views;

public partial class TooOldView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup, so the control would be empty without it.
    /// </summary>
    public TooOldView() => InitializeComponent();
}
