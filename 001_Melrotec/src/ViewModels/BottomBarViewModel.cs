using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Melrotec.ViewModels;

/// <summary>Shared utility button column. Handles open-folder and settings popup commands.</summary>
public abstract partial class BottomBarViewModel : ObservableObject
{
    protected BottomBarViewModel(MainScreenOptions options)
    {
        // A null options object falls back to MainScreenOptions.None, so every later Options
        // access can skip a null check.
        Options = options ?? MainScreenOptions.None;
    }

    protected MainScreenOptions Options { get; }

    /// <summary>The game root directory.</summary>
    public static string GameFolder(string root) => root;
    /// <summary>Game instance logs folder (instance/logs).</summary>
    public static string LogsFolder(string root) => Path.Combine(root, "instance", "logs");
    /// <summary>Launcher logs folder.</summary>
    public static string LauncherLogFolder(string root) => Path.Combine(root, "logs");

    public bool ShowSendLogs => Options.SendLogsBuilt;
    public bool HasSettings => Options.Settings != null;

    // The folder buttons grey out without a game folder or a way to open paths.
    private bool HasGameRoot() => Options.GameRoot != null && Options.OpenPath != null;

    [RelayCommand(CanExecute = nameof(HasGameRoot))]
    private void OpenGameFolder() => Options.OpenPath!(GameFolder(Options.GameRoot!));
    [RelayCommand(CanExecute = nameof(HasGameRoot))]
    private void OpenLogs() => Options.OpenPath!(LogsFolder(Options.GameRoot!));
    /// <summary>
    /// Not a command, so nothing greys it out; it checks HasGameRoot itself and does nothing when
    /// that is false.
    /// </summary>
    protected void OpenLauncherLog()
    {
        if (HasGameRoot()) Options.OpenPath!(LauncherLogFolder(Options.GameRoot!));
    }

    // Settings popover; null closes it.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSettingsOpen))]
    public partial SettingsViewModel? Settings { get; private set; }
    public bool IsSettingsOpen => Settings != null;

    protected abstract ICommand ForgetLoginForSettings { get; }

    // The view is one persistent instance, so opening while the popup is already open
    // closes it instead of stacking a second panel.
    [RelayCommand(CanExecute = nameof(HasSettings))]
    private void OpenSettings()
    {
        if (Settings is { } open)
        {
            // Closing goes through the popup's own CloseCommand rather than nulling Settings
            // directly, so whatever that command does still runs before the panel disappears.
            open.CloseCommand.Execute(null);
            return;
        }
        // The popup is handed CloseSettings so its own close action clears Settings, which also
        // flips IsSettingsOpen through the generated notification.
        Settings = Options.Settings!(ForgetLoginForSettings, CloseSettings);
    }

    /// <summary>
    /// Sending logs needs the feature built, a callback to open the dialog and a game folder.
    /// </summary>
    bool CanSendLogs() => ShowSendLogs && Options.OpenSendLogs != null && Options.GameRoot != null;

    [RelayCommand(CanExecute = nameof(CanSendLogs))]
    private void OpenSendLogs() => Options.OpenSendLogs!();
    [RelayCommand]
    private void CloseSettings() => Settings = null;
}
