/*
 * States reported by IRealmsTrap.State, with TrapFailed separate from the two port cases.
 */
namespace Melrotec.Core.Game;

public enum RealmsGuardState
{
    Trap,
    PortBusy,
    PortExcluded,
    TrapFailed,
}
