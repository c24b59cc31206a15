/*
 * Tri-state signal where Unknown, the default, differs from Off.
 */
namespace Melrotec.Core.Status;

public enum SecureSignal
{
    Unknown,
    On,
    Off,
}
