/*
 * Sync results. Several have like-named LauncherErrorCode cases, such as StoreDownNoInstall and
 * DoorRejected.
 */
namespace Melrotec.Core.Sync;

public enum SyncOutcome
{
    Ok,
    StoreDownPlayedInstalled,
    StoreDownNoInstall,
    TooOld,
    Refused,
    Relogin,
    DoorRejected,
    LocalLink,
}
