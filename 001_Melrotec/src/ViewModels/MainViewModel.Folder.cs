using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Memory;

namespace Melrotec.ViewModels;

public sealed partial class MainViewModel
{
    private MemoryChoice? _memory;
    private string? _layoutError;
    private string? _refusal;

    /// <summary>The plan's warning for a PC short of memory under «Играть»; null when none applies.</summary>
    public string? MemoryTipText => (_memory ?? Options.Memory) switch
    {
        { LowRam: true } => MemoryPlan.TextLowRam,
        { CloseBrowser: true } => MemoryPlan.TextCloseBrowser,
        _ => null,
    };

    /// <summary>
    /// The refusal of the last pick, else why the root could not be prepared at start. A valid pick
    /// changes nothing here: the new folder is prepared at the next start.
    /// </summary>
    public string? FolderError
    {
        get => _refusal ?? _layoutError;
        private set => SetProperty(ref _layoutError, value);
    }

    /// <summary>«Выбрать папку» is offered when the root this run started with is not ready.</summary>
    public bool CanChooseFolder => _chooseFolder is not null && Options.GameRoot is null;

    /// <summary>The settings saved a new memory choice.</summary>
    public void OnMemoryChanged(MemoryChoice choice)
    {
        _memory = choice;
        OnPropertyChanged(nameof(MemoryTipText));
    }

    [RelayCommand(CanExecute = nameof(CanChooseFolder))]
    private async Task ChooseFolderAsync()
    {
        _refusal = await _chooseFolder!();
        OnPropertyChanged(nameof(FolderError));
    }
}
