/*
 * Hiding and showing a window asynchronously, so callers can await each change.
 */
namespace Melrotec.Core.Game;

public interface IGameWindow
{
    Task HideAsync();
    Task ShowAsync();
}
