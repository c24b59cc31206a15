using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Melrotec.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty] public partial string? MemoryTipText { get; private set; }
    [ObservableProperty] public partial string? FolderError { get; private set; }
    public bool CanChooseFolder => false;

    [RelayCommand]
    private Task ChooseFolderAsync() => Task.CompletedTask;
}
