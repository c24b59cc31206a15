using System.Globalization;
using Melrotec.Core.Auth;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Memory;
using Melrotec.Core.Overrides;
using Melrotec.Core.Platform;
using Melrotec.Core.Prepare;
using Melrotec.Core.Settings;
using Melrotec.Core.Sync;

namespace Melrotec;

/// <summary>
/// `--sync-only`: the hidden background sync. No window — this copy only syncs the files and prepares
/// the instance; it refuses while the game is still running.
/// </summary>
public static class SyncOnly
{
    /// <summary>
    /// Exit codes: 0 updated, 1 not done or refused, 2 bad arguments, sign-in needed or a crash.
    /// </summary>
    public static int Run(string[] args, StartupState boot)
    {
        var log = boot.Log;

        // What the scheduled copy runs — nothing for a person. Anything else is a mistake, not hidden
        // behaviour.
        if (args.Length != 1) { log.Warn("--sync-only: лишние аргументы — ключ данных не принимает"); return 2; }
        // Syncing into a root that Ensure could not prepare would write outside the one allowed
        // place.
        if (!boot.LayoutState.Ok) { log.Warn("--sync-only: корень игры не готов"); return 1; }

        try
        {
            // Blocks the startup thread on purpose: there is no window loop to return to.
            return RunAsync(boot).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            log.Error("--sync-only: упало", ex);
            // A crash maps to 2, so the scheduled task never records it as success.
            return 2;
        }
    }

    /// <summary>
    /// A show signal during a data-only run is recorded in the report and the person is told there is
    /// no window to show; the run is NOT cancelled. Starts listening for signals.
    /// </summary>
    public static void ListenForShow(Melrotec.Core.SingleInstance single, StartupState boot)
    {
        // The handler only records and logs; it never cancels the running sync.
        single.ShowRequested += () =>
        {
            Set(boot, "SHOW_SIGNALS", single.ShowSignals.ToString(CultureInfo.InvariantCulture));
            boot.Log.Info(
                "второй щелчок по ярлыку во время фоновой синхронизации (--sync-only) — окна нет, " +
                "синхронизация доиграет и выйдет; открой лаунчер ещё раз через минуту");
        };
        single.StartListening();
    }

    static Task<int> RunAsync(StartupState boot) => GuardThenAsync(boot, () => RunSyncAsync(boot));

    /// <summary>
    /// The data-only run refuses while the game is still running: the hourly copy must never race
    /// the player. Without a guard the sync runs.
    /// </summary>
    public static async Task<int> GuardThenAsync(StartupState boot, Func<Task<int>> sync)
    {
        var guard = boot.Guard;
        // A null guard means hand-down or no root; this copy then syncs without a game check.
        if (guard is not null)
        {
            var game = guard.Check();
            Set(boot, "GAME_GUARD", GameGuard.ReportValue(game));
            // Only a running game refuses; any other guard state lets the sync go on.
            if (game == GameGuardState.GameRunning)
            {
                boot.Log.Warn("--sync-only: игра ещё запущена — синхронизации и подготовки нет");
                return 1;
            }
        }
        return await sync().ConfigureAwait(false);
    }

    static async Task<int> RunSyncAsync(StartupState boot)
    {
        var services = LauncherServices.Create(boot);
        var sessions = new SessionService(services.Store, services.Drasl, services.Log, services.ClientIds);
        // The session is settled first, so the sync never starts without a token it can use.
        var outcome = await sessions.EnsureSessionAsync().ConfigureAwait(false);
        if (!outcome.CanPlay)
        {
            // The report names the cause; the exit code is 2 either way.
            var cause = outcome.Status == SessionStatus.Unavailable ? "UNAVAILABLE" : "RELOGIN";
            Set(boot, "SESSION", cause);
            return 2;
        }
        Set(boot, "SESSION", outcome.ReportValue);

        // Missing overrides or memory fall back to defaults rather than stopping the hourly run.
        var sync = SyncService.ForLayout(boot.Layout, services.Overrides ?? OverridesLoad.None, boot.Log, boot.Report);
        // The refresh callback lets the sync renew an expired token through the same session
        // service.
        var result = await sync.RunAsync(outcome.Session.AccessToken, SyncService.RefreshVia(sessions)).ConfigureAwait(false);
        return await AfterSyncAsync(boot, result.Outcome, services.Memory ?? GcPhysicalMemory.Instance,
            updated: result.Stats.ObjectsDownloaded + result.Stats.ToolsDownloaded + result.Stats.Deleted.Count > 0).ConfigureAwait(false);
    }

    /// <summary>
    /// After an updated or unchanged sync the instance is prepared. Exit codes: 0 = updated,
    /// 2 = sign-in required, 1 = everything else.
    /// </summary>
    public static async Task<int> AfterSyncAsync(
        StartupState boot, SyncOutcome outcome, IPhysicalMemory memory, string? settingsPath = null, bool updated = false)
    {
        // Unchanged files still get prepared, because the memory setting may have changed since
        // the last run.
        if (outcome is SyncOutcome.Ok)
            await PrepareAsync(boot, memory, settingsPath).ConfigureAwait(false);

        switch (outcome)
        {
            case SyncOutcome.Ok when updated:
                return 0;
            case SyncOutcome.Relogin:
                Set(boot, "SESSION", "RELOGIN");
                return 2;
            default:
                return 1;
        }
    }

    /// <summary>
    /// After a sync: prepare the instance with the memory from the current settings and write the
    /// outcome to the report and the log.
    /// </summary>
    public static async Task PrepareAsync(StartupState boot, IPhysicalMemory memory, string? settingsPath = null)
    {
        // A failed prepare is only logged: the exit code still follows the sync outcome.
        try
        {
            var path = settingsPath ?? LauncherSettingsFile.DefaultPath();
            // The memory size is read through a callback, so prepare sees the settings file as it
            // is at that moment.
            var outcome = await new InstancePrepare(
                boot.Layout,
                memory,
                () => LauncherSettingsFile.Load(path).MemoryGb,
                boot.Log).RunAsync(CancellationToken.None).ConfigureAwait(false);
            outcome.WriteTo(boot.Report, boot.Log);
        }
        catch (Exception ex)
        {
            boot.Log.Error("--sync-only: подготовка инстанса упала", ex);
        }
    }

    /// <summary>
    /// A key the report rejects is logged instead of ending the sync.
    /// </summary>
    static void Set(StartupState boot, string key, string value)
    {
        try { boot.Report.Set(key, value); }
        catch (ArgumentException ex) { boot.Log.Error($"отчёт last-run отказал ключу {key}", ex); }
    }
}
