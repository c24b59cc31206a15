using Melrotec.Core;
using Melrotec.Core.Log;

namespace Melrotec;

/// <summary>
/// What the launcher decided at start, in one place the window can read: the cleaned environment,
/// the game layout and its state, the log, the run report and whether this is the hidden autoplay
/// mode the installer runs right after install. The single instance, the game guard and whether
/// another launcher holds the game-folder lock are attached after the startup gate.
/// </summary>
public sealed record StartupState(
    Core.Game.EnvSanitizer.Result Env,
    Core.Game.GameLayout Layout,
    Core.Game.LayoutState LayoutState,
    LauncherLog Log,
    RunReport Report,
    bool Autoplay = false)
{
    /// <summary>
    /// Null only until the startup gate runs; the window reads it to serve show signals from a
    /// second copy.
    /// </summary>
    public SingleInstance? Single { get; init; }

    /// <summary>
    /// Null when the root is not ready or the lock was handed down to another launcher.
    /// </summary>
    public Core.Game.GameGuard? Guard { get; init; }

    /// <summary>
    /// True only when the gate decided to hand the lock down.
    /// </summary>
    public bool LockedElsewhere { get; init; }
}
