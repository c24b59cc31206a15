using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Game;

namespace Melrotec.ViewModels;

/// <summary>
/// The main screen: who is signed in, «Играть» with its progress and errors, the game folder
/// choice, the sidebar (server status, news, skin) and the bottom bar.
/// </summary>
public sealed partial class MainViewModel : BottomBarViewModel
{
    private readonly ICommand _forgetLogin;

    public MainViewModel(MainScreenOptions options, string nickname, Action? forgetLogin = null,
        Func<Task<string?>>? chooseFolder = null, string? folderError = null,
        Func<IProgress<PlayProgress>, CancellationToken, Task<PlayResult>>? play = null, Action? needsLogin = null)
        : base(options)
    {
        _needsLogin = needsLogin;
        Nickname = nickname;
        _forgetLogin = new RelayCommand(() => forgetLogin?.Invoke());
        _chooseFolder = chooseFolder;
        FolderError = folderError;
        _play = play;
        StartSidebar();
    }

    private readonly Func<Task<string?>>? _chooseFolder;
    private readonly Func<IProgress<PlayProgress>, CancellationToken, Task<PlayResult>>? _play;
    private readonly Action? _needsLogin;

    public string Nickname { get; }

    public bool IsLoggedIn => Nickname.Length > 0;

    /// <summary>The line under the nickname; none for now.</summary>
    public string? SubtitleText => null;

    protected override ICommand ForgetLoginForSettings => _forgetLogin;

    /// <summary>The window came to the front.</summary>
    public void OnWindowActivated() => OnActivatedSidebar();
}
