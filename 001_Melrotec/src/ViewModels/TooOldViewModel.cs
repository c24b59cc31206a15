using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core;
using Melrotec.Core.Contract;

namespace Melrotec.ViewModels;

/// <summary>
/// The too-old screen: the launcher is older than the pack allows; the only way on is the new
/// version from the download page.
/// </summary>
public sealed partial class TooOldViewModel(MainScreenOptions options, ICommand? forgetLogin = null)
    : BottomBarViewModel(options)
{
    public string Message => MinLauncherGate.TextTooOld;

    public string Tip => MinLauncherGate.DownloadUrl;

    public string VersionText => "Версия лаунчера " + LauncherInfo.Version;

    public bool CanSendLogs => ShowSendLogs && OpenSendLogsCommand.CanExecute(null);

    protected override ICommand ForgetLoginForSettings { get; } = forgetLogin ?? new RelayCommand(() => { });

    [RelayCommand]
    private void Download() => Options.OpenPath?.Invoke(MinLauncherGate.DownloadUrl);
}
