using Avalonia.Controls;

namespace Melrotec.Views;

public partial class SendLogsDialog : UserControl
{
    public SendLogsDialog() => InitializeComponent();
}
