/*
 * Holds a player's name, token and UUID for a launch. ToString prints only the name, which keeps
 * the token and UUID out of formatted output.
 */
namespace Melrotec.Core.Game;

public sealed record LaunchSession(string Username, string AccessToken, string Uuid)
{
    public override string ToString() => "LaunchSession { Username = " + Username + " }";
}

public sealed class GameInstallException(string message) : Exception(message);
