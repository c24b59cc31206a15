using System.Windows.Input;
using Melrotec.Core.Settings;

namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    public const string TextFolderNotSaved =
        "Не получилось запомнить папку — проверь, что диск не переполнен, и попробуй ещё раз";

    private SettingsViewModel NewSettings(ulong? ram, string? root, ICommand forgetLogin, Action close)
    {
        SettingsViewModel? settings = null;
        settings = new(ram, SettingsPath, root, close, forgetLogin,
            chooseFolder: async () => settings!.FolderPickError = await ChooseFolderAsync(),
            openLauncherLog: root is null ? null : () => OpenPath(BottomBarViewModel.LauncherLogFolder(root)),
            onMemoryChanged: choice => (CurrentView as MainViewModel)?.OnMemoryChanged(choice),
            folderLocked: () => PlayBusy || GameLive);
        return settings;
    }

    private void ForgetLogin()
    {
        _sessions.Logout();
        _session = null;
        ShowLogin();
    }

    /// <summary>Asks for a folder and takes it as the game root; the text is the refusal, null when none.</summary>
    /// <remarks>
    /// The root is only saved into settings.json: Program reads it at the next start and prepares it there;
    /// the running launcher keeps the root it started with.
    /// </remarks>
    private async Task<string?> ChooseFolderAsync()
    {
        if (PickFolder is null || await PickFolder() is not { } picked)
            return null;

        var verdict = GameDirChoice.Validate(picked, _services.LauncherHome ?? GameDirChoice.DefaultLauncherHome());
        if (!verdict.Ok)
            return verdict.Error;

        try
        {
            // An unreadable file is left as it is: saving over it would drop the memory choice.
            if (!LauncherSettingsFile.TryLoad(SettingsPath, out var file))
                return TextFolderNotSaved;
            LauncherSettingsFile.Save(SettingsPath, file with { GameDir = verdict.Root });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _boot.Log.Error("папка игры не сохранена", e);
            return TextFolderNotSaved;
        }

        _boot.Log.Info("папка игры выбрана: " + verdict.Root + " — с ней начнётся следующий запуск");
        return null;
    }
}
