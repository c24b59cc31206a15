using System.Windows.Input;

namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    private SettingsViewModel NewSettings(ulong? ram, string? root, ICommand forgetLogin, Action close) =>
        new(ram, SettingsPath, root, close, forgetLogin);

    private void ForgetLogin()
    {
    }

    /// <summary>Asks for a folder and takes it as the game root; the text is the refusal, null when none.</summary>
    private Task<string?> ChooseFolderAsync() => Task.FromResult<string?>(null);
}
