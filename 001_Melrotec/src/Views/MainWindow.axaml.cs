using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Melrotec.Core.Game;
using Melrotec.ViewModels;

namespace Melrotec.Views;

/// <summary>
/// Главное окно. Передаёт в MainWindowViewModel ссылку на окно, фабрику выбора папки
/// и закрытие после игры, а также сообщает VM об активации окна.
/// </summary>
public partial class MainWindow : Window, IGameWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs again on every DataContext change, so each new view model gets its own hooks.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.GameWindow = this;
                vm.PickFolder = PickFolderAsync;
                // Закрываем окно по факту завершения игры.
                vm.CloseAfterGame = () => Dispatcher.UIThread.Post(Close);
            }
        };
        Activated += (_, _) => (DataContext as MainWindowViewModel)?.OnWindowActivated();
        // Закрытие окна во время игры скрывает лаунчер, а не убивает клиент.
        Closing += OnClosingDuringGame;
    }

    private void OnClosingDuringGame(object? sender, WindowClosingEventArgs e)
    {
        // Hiding happens only when the view model's rule accepts both the live-game flag and the
        // close reason; otherwise the close goes ahead.
        if (DataContext is MainWindowViewModel vm
            && MainWindowViewModel.HideInsteadOfClose(vm.GameLive, e.CloseReason))
        {
            // Cancelling keeps the window alive, so Hide leaves it reusable and ShowAsync can
            // bring it back later.
            e.Cancel = true;
            vm.OnCloseDuringGame();
            Hide();
        }
    }

    /// <summary>Спрятать окно на время игры.</summary>
    public Task HideAsync() => Dispatcher.UIThread.InvokeAsync(Hide).GetTask();

    /// <summary>Показать окно и забрать фокус.</summary>
    public Task ShowAsync() => Dispatcher.UIThread.InvokeAsync(() =>
    {
        // Show and Activate alone do not restore a minimized window, so the state is reset first.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }).GetTask();

    private async Task<string?> PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Куда поставить игру — папка только с латинскими буквами",
            AllowMultiple = false,
        };
        var folders = await StorageProvider.OpenFolderPickerAsync(options);
        // An empty result means the user cancelled. TryGetLocalPath can also return null when the
        // folder has no local path.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
