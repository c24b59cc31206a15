/*
 * Error codes spanning store, session, install, launch, game crash, log upload and DraslDown
 * cases. Several share names with other enums, such as GameOom with CrashCause.Oom. Values are
 * implicit, so inserting a member renumbers those after it.
 */
namespace Melrotec.Core.Errors;

public enum LauncherErrorCode
{
    StoreRefused,
    DoorRejected,
    StoreDownNoInstall,
    StoreDownPlayedInstalled,
    SessionUnavailable,
    Relogin,
    TooOld,
    InstallFailed,
    NeoForgeFailed,
    LaunchFailed,
    GameRunning,
    LockedElsewhere,
    GameOom,
    GameOomAtMax,
    GameOffHeap,
    GameGpu,
    GameCrash,
    LogsUnsafe,
    LogsTooBig,
    LogsRateLimited,
    LogsServerDown,
    LogsRefused,
    DraslDownServerOn,
    DraslDownSilent,
    DraslDownPackChanged,
    DraslDownPlayed,
}
