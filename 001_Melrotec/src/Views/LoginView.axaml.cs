/*
 * Code-behind for the login view; it only loads its markup.
 */
using Avalonia.Controls;

namespace Melrotec.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();
}
