namespace Melrotec.Core.Settings;

/// <param name="Root">The directory the game may write under — always ends with <c>Melrotec</c>.</param>
/// <param name="Error">User-facing text when <paramref name="Root"/> is null.</param>
public sealed record GameDirVerdict(string? Root, string? Error)
{
    /// <summary>
    /// True only when a root is set and no error is set.
    /// </summary>
    public bool Ok => Root is not null && Error is null;
}
