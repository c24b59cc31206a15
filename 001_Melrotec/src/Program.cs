using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Melrotec.Core;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Overrides;
using Melrotec.Core.Settings;
using Melrotec.Platform;
using Velopack;

namespace Melrotec;

/// <summary>
/// Process entry and startup gate: decides between window, hourly sync and second-copy exit.
/// </summary>
public static class Program
{
    /// <summary>
    /// The data-only entry point for the hourly background sync. Same build, same install, but no
    /// window: the copy carrying the flag only syncs the files and prepares the instance.
    /// </summary>
    public const string SyncOnlyFlag = "--sync-only";

    /// <summary>
    /// The hidden autoplay argument — exactly this one, nothing else. It is the parameter of the
    /// relaunch that takes over from the installer; a stray flag alongside it stays an ordinary launch.
    /// </summary>
    public const string AutoplayFlag = "--autoplay";

    /// <summary>
    /// Set once per run, after the instance gate and before the window or the sync reads it; null
    /// for a second copy.
    /// </summary>
    public static StartupState? Boot { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's own toolbox comes first — before anything below decides what this process is.
        // The installer starts the app with commands usually ("--veloapp-install", …) that run and
        // EXIT inside this call, so on an install/update/uninstall the lines under it never execute.
        // What reaches them is the first ordinary launch.
        VelopackApp.Build()
            // Auto-apply is off: an update is not applied on startup.
            .SetAutoApplyOnStartup(false)
            .Run();

        // First: no child process — java, the seeding — may inherit the proxy/cert/Java variables a
        // hostile station carries. Until the variables are clean the window is not even shown.
        var env = EnvSanitizer.CleanCurrentProcess();

        // The one allowed writable location: the folder from the settings or the default launcher home.
        // Only then does Ensure() create anything.
        var chosen = GameDirChoice.ResolveStartRoot(
            LauncherSettingsFile.Load(LauncherSettingsFile.DefaultPath()),
            GameDirChoice.DefaultLauncherHome());
        var layout = GameLayout.ForThisMachine(chosen);
        var state = layout.Ensure();

        // The temp folder inside the root before the window exists: everything the launcher spawns —
        // java's startup probes, the memory query, prepare — lands there and leaves with the folder.
        if (state.Ok) layout.RedirectTemp();

        // A --sync-only copy is the hourly scheduled sync: no window.
        var syncOnly = args.Contains(SyncOnlyFlag, StringComparer.Ordinal);
        // Sync-only wins over autoplay, so a copy carrying both flags never opens the hidden
        // install window.
        var autoplay = !syncOnly && IsAutoplay(args);

        // The log in the root when there is one; otherwise the launcher still runs — only the
        // shortcuts needed the root, and they are optional.
        LauncherLog log = state.RootReady ? new LauncherLog(layout.Logs) : LauncherLog.None;

        // One instance = one launcher. The second copy signals the running one and exits.
        var signal = InstanceSignals.ForThisMachine();
        // Assigned inside the gate's callback; stays null when the instance name is already taken.
        SingleInstance? single = null;

        // The game lock is claimed by the gate together with the single instance; the gate
        // (StartupGate) decides what to DO with the result.
        GameGuard? guard = null;
        // Stays unavailable when the root is not ready, because no guard is created to claim
        // anything.
        var lockState = LauncherLockState.Failed;
        var decision = StartupGate.Decide(
            acquireMutex: () => (single = SingleInstance.TryAcquire("Local\\Melrotec.Launcher", signal)) is not null,
            acquireLock: () =>
            {
                // Without a root there is no folder to lock, so the claim counts as granted.
                if (!state.RootReady) return true;
                guard = new GameGuard(layout, SystemProcessProbe.Instance, log);
                lockState = guard.AcquireLauncherLock();
                // The lock held by another launcher is the only state that refuses the claim.
                return lockState != LauncherLockState.HeldElsewhere;
            },
            signal: signal.Signal,
            syncOnly: syncOnly);
        // Both may be null here; disposing at the end of Main releases the instance name and the
        // folder lock.
        using (single)
        using (guard)
        {
            // Nothing was written to the report yet, so a second copy leaves the running
            // instance's report alone.
            if (decision == StartupDecision.SecondInstance)
            {
                log.Warn("лаунчер уже запущен — второй экземпляр " +
                    (syncOnly ? "выходит (--sync-only)" : "попросил первый показать окно и выходит"));
                return SecondInstanceExitCode(syncOnly);
            }

            // Every value after the instance gate — the report belongs to the instance that owns it.
            var runReport = ReportFor(layout, state, decision);
            // Report keys are set only after the gate, so a losing copy never overwrites them.
            runReport.Set("LAUNCHER_VERSION", LauncherInfo.Version);
            runReport.Set("MODE", syncOnly ? "SYNC_ONLY" : autoplay ? "AUTOPLAY" : "NORMAL");
            runReport.Set("ROOT_CREATED", state.RootReady ? "1" : "0");
            runReport.Set("ROOT_ASCII", state.RootAscii ? "1" : "0");
            // The temp folder is part of the root too (RedirectTemp, above): recorded so a report shows
            // whether the launcher's own children were kept inside the folder it is allowed to clean up.
            runReport.Set("TMP_INSIDE_ROOT", state.Ok && layout.TempInsideRoot() ? "1" : "0");
            // Before and after counts together show whether the cleaning left any hostile variable
            // behind.
            runReport.Set("ENV_HOSTILE_FOUND", env.Before.ToString(CultureInfo.InvariantCulture));
            runReport.Set("ENV_AFTER_CLEAN", env.After.ToString(CultureInfo.InvariantCulture));
            log.Info(
                $"старт лаунчера {LauncherInfo.Version}: переменных Java до/после чистки {env.Before}/{env.After}, " +
                $"корень {(state.Ok ? "готов" : "НЕ готов")}" + (chosen is null ? "" : " (папка из settings.json)"));

            // The lock state is recorded whenever a guard was created.
            if (guard is not null)
                runReport.Set("LAUNCHER_LOCK", GameGuard.ReportValue(lockState));

            // Hand-down means another launcher holds the folder lock: this run keeps no guard and
            // writes a detached report.
            var handedOff = decision == StartupDecision.LockedElsewhere;

            // The startup context for the window: where the exe really runs (Env) and
            // where the game sits (Layout/LayoutState).
            Boot = new StartupState(env, layout, state, log, runReport, autoplay) { Single = single, Guard = handedOff ? null : guard, LockedElsewhere = handedOff };
            // A windowed launch still opens with LockedElsewhere set so the window can tell the
            // person.
            if (handedOff)
            {
                // The game-folder lock is held by a launcher of another Windows user.
                log.Warn("замок папки игры держит другой лаунчер — Лаунчер уже открыт у другого пользователя Windows — закрой его там");
                // The scheduled sync has no window: it exits instead.
                if (syncOnly) return 1;
            }
            else if (!syncOnly && guard is not null)
            {
                // `Check` tells whether the game is running in this session.
                runReport.Set("GAME_GUARD", GameGuard.ReportValue(guard.Check()));
            }

            // The scheduled sync (hourly Task Scheduler task, data only). No window at any failure
            // point; a show signal during the run is only recorded (SyncOnly.ListenForShow).
            if (syncOnly)
            {
                // Registered before Run so a second click during the sync is counted instead of
                // opening a window.
                SyncOnly.ListenForShow(single!, Boot);
                return SyncOnly.Run(args, Boot);
            }

            // Show signals are served from here on by the window.
            single!.StartListening();
            // Blocks until the window closes; the instance and the guard are disposed after that.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
    }

    /// <summary>
    /// The report this run writes to: a detached report when the root is not ready or the game-folder
    /// lock is held by another launcher, otherwise the report in the root's log folder.
    /// </summary>
    public static RunReport ReportFor(GameLayout layout, Core.Game.LayoutState state, StartupDecision decision)
    {
        // Either case keeps this run from writing into a log folder it does not own.
        if (!state.RootReady || decision == StartupDecision.LockedElsewhere) return RunReport.Detached();
        return new RunReport(layout.Logs);
    }

    /// <summary>
    /// The exit code a second copy gets when an instance is already running. A scheduled `--sync-only`
    /// copy reports failure (1): the background sync never ran, and a background copy must never look
    /// "succeeded". A shortcut copy gets 0.
    /// </summary>
    public static int SecondInstanceExitCode(bool syncOnly) => syncOnly ? 1 : 0;

    /// <summary>
    /// The hidden autoplay mode: the installer relaunches the launcher with <see cref="AutoplayFlag"/>.
    /// Exactly one argument and that exact text — a stray flag alongside it stays an ordinary
    /// launch instead of opening a hidden install window.
    /// </summary>
    public static bool IsAutoplay(string[] args)
        => args.Length == 1 && string.Equals(args[0], AutoplayFlag, StringComparison.Ordinal);

    /// <summary>
    /// Avalonia's builder for the desktop app. `UsePlatformDetect` only picks the render/input backend
    /// for the OS.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
