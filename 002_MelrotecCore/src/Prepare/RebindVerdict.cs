/*
 * Verdict with None as the default and Mismatch separate from Refused.
 */
namespace Melrotec.Core.Prepare;

public enum RebindVerdict
{
    None,
    Ok,
    Refused,
    Mismatch,
}
