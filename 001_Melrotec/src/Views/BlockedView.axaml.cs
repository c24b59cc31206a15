/*
 * Avalonia user control code-behind; the constructor builds the control from its XAML markup.
 */
using Avalonia.Controls;

namespace Melrotec.Views;

public partial class BlockedView : UserControl
{
    public BlockedView()
    {
        InitializeComponent();
    }
}
