using Melrotec.Core.Auth;
using Melrotec.Core.Errors;
using Melrotec.Core.Status;

namespace Melrotec.Core.Game;

/// <summary>
/// Outcome of the session check that precedes a launch: a session to play on,
/// or the reason there is none (error, login needed). An emergency gate carries
/// a session together with the secure-status signal and warning that came with it.
/// </summary>
public sealed record SessionGate(
    LaunchSession? Session,
    string? Error,
    bool NeedsLogin,
    bool IsEmergency = false,
    LauncherErrorCode? Code = null,
    DraslDownRow Row = DraslDownRow.NotThisBranch,
    SecureSignal? Signal = null,
    string? Warning = null)
{
    /// <summary>
    /// Normal gate: a session with no error and no login prompt; every optional field keeps its
    /// default, so the row stays NotThisBranch and no signal or warning is attached.
    /// </summary>
    public static SessionGate Ok(LaunchSession s)
        => new(s, null, false);

    /// <summary>Emergency gate: launch on the given session despite a secure-status signal.</summary>
    public static SessionGate EmergencyOk(LaunchSession stub, SecureSignal signal, string warning)
        => new(stub, null, NeedsLogin: false, IsEmergency: true,
               Row: DraslDownRow.Play, Signal: signal, Warning: warning);

    /// <summary>
    /// Reports only whether a session exists plus the flags and row as an integer, leaving out the
    /// session, error, signal and warning text.
    /// </summary>
    public override string ToString()
        => "SessionGate { Ok = " + (Session is not null) + ", NeedsLogin = " + NeedsLogin
           + ", IsEmergency = " + IsEmergency + ", Row = " + (int)Row + " }";
}
