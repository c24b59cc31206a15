/*
 * Actions an error can offer, from a plain Retry through closing programs to WriteSellevel.
 */
namespace Melrotec.Core.Errors;

public enum LauncherErrorAction
{
    Retry,
    RetryLater,
    Notice,
    Login,
    DownloadLauncher,
    RaiseMemory,
    CloseOtherPrograms,
    UpdateGpuDriver,
    CloseGame,
    CloseOtherUserLauncher,
    WriteSellevel,
}
