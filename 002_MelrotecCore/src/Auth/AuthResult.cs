namespace Melrotec.Core.Auth;

/// Outcome of a login or refresh: a *Status* the UI can branch on, the *Session*
/// on Success, and the raw HttpStatus of the response.
public sealed record AuthResult(AuthStatus Status, Session? Session = null, int HttpStatus = 0) {
    /// <summary>
    /// Empty carries no session and HttpStatus 0, meaning no response was received.
    /// </summary>
    public static AuthResult Empty { get; } = new(AuthStatus.EmptyInput);

    /// The session is left out of the text form.
    public override string ToString() =>
        "AuthResult { Status = " + Status.ToString() + ", HttpStatus = " + HttpStatus.ToString() + " }";
}
