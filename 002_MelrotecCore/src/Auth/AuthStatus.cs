/*
 * Result kinds of an auth call. CheckAsync refreshes on InvalidCredentials and treats the others
 * except Ok as unavailable.
 */
namespace Melrotec.Core.Auth;

public enum AuthStatus
{
    Ok,
    EmptyInput,
    InvalidCredentials,
    RateLimited,
    Unavailable,
}
