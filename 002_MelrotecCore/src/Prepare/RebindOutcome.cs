/*
 * Per-binding outcomes that tell Already apart from AlreadyNew and cover Personal, Busy, Absent
 * and Fresh.
 */
namespace Melrotec.Core.Prepare;

public enum RebindOutcome
{
    Already,
    Changed,
    AlreadyNew,
    Personal,
    Busy,
    Absent,
    Fresh,
}
