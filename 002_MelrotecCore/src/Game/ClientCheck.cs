namespace Melrotec.Core.Game;

// A file's SHA-256 and whether it matches the pinned hash.
public readonly record struct ClientCheck(string Sha256, bool MatchPin);
