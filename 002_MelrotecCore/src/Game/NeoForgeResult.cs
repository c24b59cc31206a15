namespace Melrotec.Core.Game;

// Outcome of a NeoForge install: success or failure with an error, plus the
// path taken (PathName), the installer exit code and the client check.
// SkippedAlready = the target was already installed.
public sealed record NeoForgeResult(bool Ok, string? PathName, int ExitCode,
    int PickedUpLines, string? PatchedSha256, bool MatchPin, bool SkippedAlready,
    double InstallerSeconds, string? Error);
