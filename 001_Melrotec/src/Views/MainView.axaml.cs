/*
 * Avalonia user control whose constructor only builds its markup-defined layout.
 */
using Avalonia.Controls;

namespace Melrotec.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Creates the child controls declared in the paired markup file.
        InitializeComponent();
    }
}
