namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    private Task RunSelfUpdateAsync() => Task.CompletedTask;
}
