using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Melrotec;

/// <summary>
/// Optional members default to null or false, so a record built without Create (for example by a
/// test) leaves those services absent.
/// </summary>
public sealed record LauncherServices(
        Melrotec.Core.Auth.ISessionStore Store,
        Melrotec.Core.Auth.DraslClient Drasl,
        Melrotec.Core.Log.LauncherLog Log,
        Melrotec.Core.Log.RunReport Report,
        string LayoutError,
        Melrotec.Core.Auth.ClientIdStore ClientIds = null,
        Melrotec.Core.Game.GameLayout Layout = null,
        Melrotec.Core.Overrides.OverridesLoad Overrides = null,
        string SettingsPath = null,
        string LauncherHome = null,
        Melrotec.Core.Memory.IPhysicalMemory Memory = null,
        bool LockedElsewhere = false,
        Melrotec.Core.Game.IProcessProbe Probe = null,
        Func<string, Melrotec.Core.Updates.ISelfUpdate> SelfUpdater = null,
        Func<CancellationToken, Task<Melrotec.Core.Status.ServerStatus>> StatusPing = null,
        Func<CancellationToken, Task<Melrotec.Core.News.NewsLoad>> NewsLoader = null,
        Func<string, CancellationToken, Task<Melrotec.Core.Skin.SkinProfile>> SkinLoader = null,
        Melrotec.Core.Game.GameGuard Guard = null,
        DraslDownProbe DraslDownProbe = null)
{
    // One shared HttpClient per consumer, built lazily once, never one per call.
    static readonly Lazy<HttpClient> NewsHttp = new(Core.News.NewsFeed.CreateHttpClient);
    /// <summary>
    /// Lazy, so neither client is built until the first news or skin load.
    /// </summary>
    static readonly Lazy<HttpClient> SkinHttp = new(Core.Skin.SkinProfileClient.CreateHttpClient);

    /// <summary>The in-memory fallback session store: the session is never persisted, so
    /// the player signs in again next launch.</summary>
    private sealed class VolatileSessionStore : Melrotec.Core.Auth.ISessionStore
    {
        /// <summary>
        /// Null until Save is called, and again after Forget, so Load returns null in those states.
        /// </summary>
        private Melrotec.Core.Auth.Session _session;
        public Melrotec.Core.Auth.Session Load() => _session;
        public void Save(Melrotec.Core.Auth.Session session) => _session = session;
        public void Forget() => _session = null;
    }

    /// <summary>Builds the production wiring: the Windows session store (in-memory fallback off Windows),
    /// the accounts client, the log/report, the layout result, the client ids, the overrides, the memory
    /// source, the process probe, the self-updater, the status ping, the news and skin loaders, the guard
    /// and the connectivity probe. From the already-computed pieces of a boot.</summary>
    public static LauncherServices Create(StartupState boot)
    {
        // Without a boot, the log is the null sink and reporting is detached.
        var log = boot?.Log ?? Core.Log.LauncherLog.None;
        var report = boot?.Report ?? Core.Log.RunReport.Detached();

        // Off Windows the session lives only in memory, so the player signs in again on the next
        // launch.
        Core.Auth.ISessionStore store = OperatingSystem.IsWindows()
            ? new Platform.DpapiSessionStore()
            : new VolatileSessionStore();

        // The client id store is shared: the accounts client reads ids through GetOrCreate and the
        // same instance is exposed as ClientIds.
        var ids = new Core.Auth.ClientIdStore();
        var drasl = new Core.Auth.DraslClient(
            Core.Auth.DraslClient.CreateHttpClient(), ids.GetOrCreate, log: log);

        // A null boot counts as not locked, so everything below falls back to its unlocked path.
        var lockedElsewhere = boot?.LockedElsewhere == true;
        // The layout is handed on only when the boot's layout check succeeded and no other
        // instance holds the lock; otherwise it stays null.
        Core.Game.GameLayout layout = boot is { LayoutState.Ok: true } && !lockedElsewhere ? boot.Layout : null;
        // While locked elsewhere the layout error is dropped, so that state is not reported as a
        // layout failure.
        var layoutError = lockedElsewhere ? null : boot?.LayoutState.Error;

        // Off Windows, physical memory comes from the GC's view of the machine.
        Core.Memory.IPhysicalMemory memory = OperatingSystem.IsWindows()
            ? new Platform.WindowsMemory()
            : Core.Memory.GcPhysicalMemory.Instance;

        return new LauncherServices(store, drasl, log, report, layoutError,
            ClientIds: ids,
            Layout: layout,
            Overrides: Core.Overrides.OverridesFile.Load(Core.Overrides.OverridesFile.DefaultPath()),
            SettingsPath: Core.Settings.LauncherSettingsFile.DefaultPath(),
            LauncherHome: Core.Settings.GameDirChoice.DefaultLauncherHome(),
            Memory: memory,
            LockedElsewhere: lockedElsewhere,
            Probe: Core.Game.SystemProcessProbe.Instance,
            SelfUpdater: static feed => new Updates.SelfUpdate(feed), // Velopack, behind its one seam
            StatusPing: new Core.Status.ServerListPing(Core.Game.GamePins.ServerHost, Core.Game.GamePins.ServerPort).PingAsync,
            NewsLoader: ct => Core.News.NewsFeed.FetchAsync(NewsHttp.Value, ct),
            // The player's skin profile for the given account id, over the one shared skin client.
            SkinLoader: (id, ct) => new Core.Skin.SkinProfileClient(SkinHttp.Value).LoadAsync(id, ct),
            Guard: lockedElsewhere ? null : boot?.Guard,
            DraslDownProbe: Melrotec.DraslDownProbe.Real()
        );
    }
}
