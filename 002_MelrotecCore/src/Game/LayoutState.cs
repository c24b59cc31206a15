namespace Melrotec.Core.Game;

/// <summary>
/// What <see cref="GameLayout.Ensure"/> found: the root folders exist (RootReady), the root path is
/// plain ASCII (RootAscii); Ok needs both. Error is the text a person sees when it is not Ok.
/// </summary>
public sealed record LayoutState(bool RootReady, bool RootAscii, string? Error)
{
    public bool Ok => RootReady && RootAscii;
}
