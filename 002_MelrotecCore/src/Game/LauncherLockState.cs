/*
 * Lock result where Failed is a separate case from HeldElsewhere.
 */
namespace Melrotec.Core.Game;

public enum LauncherLockState
{
    Own,
    HeldElsewhere,
    Failed,
}
