using Melrotec.Core.Errors;

namespace Melrotec.Core.Game;

/// <summary>
/// How one «Играть» ended: the outcome, the text a person sees, the game's exit code, the warning
/// shown beside it (installed version, emergency launch) and the catalog code of a failure.
/// </summary>
public sealed record PlayResult(PlayOutcome Outcome, string? Message, int? ExitCode, string? Warning)
{
    public LauncherErrorCode? ErrorCode { get; init; }
}
