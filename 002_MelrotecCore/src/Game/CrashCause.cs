/*
 * Crash causes with None as the default. GameOom, GameOffHeap, GameGpu and GameCrash in
 * LauncherErrorCode have like-named codes.
 */
namespace Melrotec.Core.Game;

public enum CrashCause
{
    None,
    Oom,
    OffHeap,
    Gpu,
    Generic,
}
