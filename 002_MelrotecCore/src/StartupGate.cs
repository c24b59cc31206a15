/*
 * Decides what a start may do. If the mutex is not acquired, this is a second instance, and the
 * signal callback runs unless syncOnly is set. The lock is tried only after the mutex is held.
 */
using Melrotec.Core.Log;

namespace Melrotec.Core;

public static class StartupGate
{
    public static StartupDecision Decide(
        System.Func<bool> acquireMutex,
        System.Func<bool> acquireLock,
        System.Action signal,
        bool syncOnly)
    {
        if (!acquireMutex()) 
        {
            if (!syncOnly) signal();
            return StartupDecision.SecondInstance;
        }

        if (!acquireLock())
            return StartupDecision.LockedElsewhere;

        return StartupDecision.Proceed;
    }
}
