/*
 * Per-file reasons, with Keep and PersonalKept as separate cases.
 */
namespace Melrotec.Core.Sync;

public enum SyncReason
{
    New,
    Changed,
    Corrupt,
    Keep,
    PersonalKept,
}
