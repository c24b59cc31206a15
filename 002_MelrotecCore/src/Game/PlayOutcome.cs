/*
 * End results of a play run. Several share names with SessionStatus, ContractVerdict and
 * GameGuardState cases.
 */
namespace Melrotec.Core.Game;

public enum PlayOutcome
{
    Exited,
    ExitedWithError,
    NeedsLogin,
    TooOld,
    Failed,
    Synced,
    GameRunning,
}
