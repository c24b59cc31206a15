/*
 * Outcome of a running-game check, with StaleCleared as a third case beside Clear and GameRunning.
 */
namespace Melrotec.Core.Game;

public enum GameGuardState
{
    Clear,
    GameRunning,
    StaleCleared,
}
