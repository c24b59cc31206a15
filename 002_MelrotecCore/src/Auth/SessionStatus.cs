/*
 * Sign-in states at startup. SessionService itself never produces Authenticated.
 */
namespace Melrotec.Core.Auth;

public enum SessionStatus
{
    None,
    Valid,
    Refreshed,
    Relogin,
    Unavailable,
    Authenticated,
}
