/*
 * Startup choice: stop as a second instance, stop because the lock is held elsewhere, or proceed.
 */
namespace Melrotec.Core;

public enum StartupDecision
{
    SecondInstance,
    LockedElsewhere,
    Proceed,
}
