/*
 * None is the first value and so the default, distinct from both Ok and Refused.
 */
namespace Melrotec.Core.Contract;

public enum RebindsVerdict
{
    None,
    Ok,
    Refused,
}
