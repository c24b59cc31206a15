/*
 * Two modes for a file; Personal also appears as a case in SyncReason and RebindOutcome.
 */
namespace Melrotec.Core.Contract;

public enum PackFileMode
{
    Pack,
    Personal,
}
