namespace Melrotec;

/// <summary>
/// Bundles the two checks behind the "is the Drasl down" judgment: the game server's
/// server list ping and the pointer check, so callers read both from one probe.
/// </summary>
public sealed record DraslDownProbe(
    Func<int, CancellationToken, Task<Melrotec.Core.Status.ServerStatus>> Ping,
    Func<Melrotec.Core.Game.GameLayout, Core.Overrides.OverridesLoad?,
         Melrotec.Core.Log.LauncherLog?, Melrotec.Core.Log.RunReport?,
         string, TimeSpan, CancellationToken, Task<Core.Auth.PointerSeen>> Pointer)
{
    /// <summary>
    /// The production pair: a <see cref="Melrotec.Core.Status.ServerListPing"/> against the
    /// game server host, and the pointer check of <see cref="Melrotec.Core.Sync.SyncService"/>.
    /// </summary>
    public static DraslDownProbe Real(
        Func<int, Melrotec.Core.Status.ServerListPing>? pingFor = null,
        Func<Melrotec.Core.Game.GameLayout,
             Core.Overrides.OverridesLoad?,
             Melrotec.Core.Log.LauncherLog?,
             Melrotec.Core.Log.RunReport?,
             Melrotec.Core.Sync.SyncService>? pointerService = null)
    {
        // A null pingFor falls back to PingFor, so tests can swap the ping target without touching
        // the fixed host.
        var ping = pingFor ?? PingFor;
        // Passing a factory rather than a service means a fresh SyncService is built per pointer
        // call, for the layout, overrides, log and report of that call.
        var service = pointerService ?? Melrotec.Core.Sync.SyncService.ForLayout;
        // Null overrides become OverridesLoad.None before the service is built, so the factory
        // never receives null there.
        return new(
            Ping: (port, ct) => ping(port).PingAsync(ct),
            Pointer: (layout, overrides, log, report, version, budget, ct) =>
                service(layout, overrides ?? Core.Overrides.OverridesLoad.None, log, report)
                    .PointerSeenAsync(version, budget, ct));
    }

    /// <summary>
    /// Only the port varies; the host is fixed for every ping.
    /// </summary>
    public static Melrotec.Core.Status.ServerListPing PingFor(int port) => new(Melrotec.Core.Game.GamePins.ServerHost, port);
}
