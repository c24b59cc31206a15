/*
 * Fixed versions, file names, hashes and server endpoints for the game setup. Because these are
 * const, their values are compiled into the code that reads them, so changing one means rebuilding
 * that code.
 */
namespace Melrotec.Core.Game;

public static class GamePins
{
    public const string MinecraftVersion = "1.21.1";
    public const string NeoForgeVersion = "21.1.242";
    public const string NeoForgeVersionId = "neoforge-21.1.242";
    public const string NeoForgeInstallerFile = "neoforge-installer-21.1.242.jar";
    /// <summary>
    /// Expected SHA-256 digests of 64 hex characters each. Each digest pairs with the file constant
    /// above it, and PatchedClientSha256 has no file constant here.
    /// </summary>
    public const string NeoForgeInstallerSha256 = "f11bef99d86dc424a93117ddf33507e5eaeb78173375741f70d2962e39a66787";
    public const string AuthlibInjectorFile = "authlib-injector-1.2.8.jar";
    public const string AuthlibInjectorSha256 = "9c7f4343e6c82034958ffb48c14a2cb0c85928be7283103ce17da00c6d5a7b10";
    public const string PatchedClientSha256 = "8e3563a078289f0f07ee6f87f1c8651294387639c8355983ee207cb753f08b7f";
    public const string AuthServerUrl = "https://auth.launcher.example/authlib-injector";
    public const string ServerHost = "play.game-server.example";
    /// <summary>
    /// 25565 is the default Minecraft server port; StandPort sits one above it.
    /// </summary>
    public const int ServerPort = 25565;
    public const int StandPort = 25566;
}
