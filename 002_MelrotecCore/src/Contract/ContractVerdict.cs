/*
 * Verdict with TooOld kept apart from Refused, like the separate TooOld and Refused cases in
 * SyncOutcome.
 */
namespace Melrotec.Core.Contract;

public enum ContractVerdict
{
    Ok,
    TooOld,
    Refused,
}
