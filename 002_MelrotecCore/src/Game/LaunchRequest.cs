using CmlLib.Core.Rules;
using CmlLib.Core.Version;

namespace Melrotec.Core.Game;

// What the launcher hands to LaunchArgs.Build, gathered in one place: the UI
// collects nick, mode, server, memory; LaunchSession is the auth half. A
// record rather than a callback: Build is pure (same input, same command
// line).
//
// Version is the version a host resolved through CmlLib, already in hand.
public sealed record LaunchRequest
{
    // The layout every path in the argv comes from.
    public required GameLayout Layout { get; init; }

    // Which version to start, and how to find its jar.
    public required IVersion Version { get; init; }

    // Our own Java; Build refuses one from outside the game's runtime folder.
    public required string JavaPath { get; init; }

    // The launcher's account: nickname, token, uuid.
    public required LaunchSession Session { get; init; }

    // The server quick play joins; only this host and its ports are accepted.
    public string ServerHost { get; init; } = GamePins.ServerHost;
    /// <summary>
    /// Only 25565 and 25566 pass QuickPlayAddress, and only when QuickPlay is true; Build does not
    /// check the port otherwise.
    /// </summary>
    public int ServerPort { get; init; } = GamePins.ServerPort;
    /// <summary>
    /// Build throws below 2048, so a caller that sets this lower gets an ArgumentException, not a
    /// clamp.
    /// </summary>
    public int MaxRamMb { get; init; } = 3072;

    // Quick play into the server, or the client without connecting.
    // Default true: existing callers keep the direct join.
    public bool QuickPlay { get; init; } = true;

    // The launcher version the game is told.
    public string LauncherVersion { get; init; } = LauncherInfo.Version;

    // The authlib-injector metadata, prefetched and passed as base64.
    // Null = the agent line without the prefetched value.
    public string? PrefetchedMetaBase64 { get; init; }

    // The rules context the launcher resolved — OS and feature flags. Null =
    // the current OS with no features.
    public RulesEvaluatorContext? Rules { get; init; }

    // The authlib-injector jar to load; null = Layout.AuthlibJar. Build
    // refuses a jar from outside the game's tools folder — it loads agent code.
    public string? AuthlibJar { get; init; }

    // Emergency start: the agent is added only with prefetched metadata;
    // otherwise the game starts without the injector.
    public bool Emergency { get; init; }

    // The version, the account line and the port only.
    public override string ToString() =>
        $"LaunchRequest {{ Version = {Version.Id}, Session = {Session}, Port = {ServerPort} }}";
}
