using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Skin;

namespace Melrotec.ViewModels;

public sealed partial class MainViewModel
{
    public bool ShowSidebar => false;
    public bool HasServerStatus => false;
    public bool IsServerOnline => false;
    public bool IsServerOffline => false;
    public string? ServerStatusText => null;
    public string? PlayersText => null;
    public string? ServerNamesText => null;
    public bool HasNews => false;
    public ObservableCollection<NewsItemViewModel> News { get; } = [];
    [ObservableProperty] public partial SkinProfile? SkinProfile { get; private set; }

    [RelayCommand]
    private void ChangeSkin()
    {
    }
}
