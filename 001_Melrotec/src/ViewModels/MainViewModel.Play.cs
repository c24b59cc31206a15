using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Melrotec.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty] public partial string? Warning { get; private set; }
    [ObservableProperty] public partial string? ReadyText { get; private set; }
    [ObservableProperty] public partial string? ProgressText { get; private set; }
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial bool IsProgressIndeterminate { get; private set; }
    [ObservableProperty] public partial string? ErrorText { get; private set; }
    [ObservableProperty] public partial bool ShowLogActions { get; private set; }
    [ObservableProperty] public partial bool CanSendLogs { get; private set; }
    [ObservableProperty] public partial string? GuardMessage { get; private set; }

    [RelayCommand]
    private Task PlayAsync() => Task.CompletedTask;
}
