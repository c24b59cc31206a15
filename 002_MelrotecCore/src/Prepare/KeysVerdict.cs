/*
 * Verdict with None as the default and Mismatch separate from Refused.
 */
namespace Melrotec.Core.Prepare;

public enum KeysVerdict
{
    None,
    Ok,
    Refused,
    Mismatch,
}
