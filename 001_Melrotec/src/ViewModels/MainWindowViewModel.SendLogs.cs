namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void OpenSendLogs()
    {
    }
}
