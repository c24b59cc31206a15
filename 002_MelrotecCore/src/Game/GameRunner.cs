/*
 * Runs one press of Play from start to finish. It clears the previous run's game keys from the run
 * report, refuses if a game is still running, checks the session, then syncs the pack (or skips
 * sync on the emergency branch). It then prepares the instance, installs Java, Minecraft and
 * NeoForge, starts the game and waits for it to exit. The IPlaySteps object does the real work;
 * this class orders the calls, maps each outcome to a catalogue error code through Fail, and
 * records stage and facts in the shared RunReport through Set. It also ties the Realms trap, the
 * guard's game.json and the launcher window to the game's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melrotec.Core.Auth;
using Melrotec.Core.Errors;
using Melrotec.Core.Log;
using Melrotec.Core.Memory;
using Melrotec.Core.Prepare;
using Melrotec.Core.Status;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Game;

/// <summary>
/// Порядок «Играть»: вход → обновления → подготовка → Java → Minecraft → NeoForge → запуск → ждать.
/// Склад не ответил — запускает установленное с пометкой. Аварийный вход идёт без склада.
/// </summary>
public sealed class GameRunner
{
    /// <summary>Строки, которыми UI показывает шаги подготовки.</summary>
    public const string TextChecking       = "Проверяю вход…";
    /// <summary>
    /// Also returned by SyncStageText, so the sync step shows the same wording whether it comes
    /// from Step or from sync progress.
    /// </summary>
    public const string TextCheckingUpdates = "Проверяю обновления…";
    public const string TextCheckingFiles  = "Проверяю файлы…";
    public const string TextJava           = "Ставлю Java…";
    public const string TextMinecraft      = "Ставлю Minecraft…";
    public const string TextNeoForge       = "Ставлю NeoForge…";
    public const string TextLaunch         = "Запускаю игру…";
    public const string TextRunning        = "Игра запущена — окно можно закрыть, лаунчер дождётся конца игры";
    public const string TextExitedWithError = "Игра закрылась с ошибкой";
    /// <summary>
    /// These three failure texts are only used when the caught exception carries no message of its
    /// own or NeoForge reports a failed result.
    /// </summary>
    public const string TextNeoForgeFailed  = "Не получилось поставить NeoForge — попробуй ещё раз, а если не выйдет — напиши Олегу";
    public const string TextInstallFailed   = "Не получилось поставить игру — проверь интернет и попробуй ещё раз";
    public const string TextLaunchFailed    = "Не получилось запустить игру — попробуй ещё раз, а если не выйдет — напиши Олегу";

    /// <summary>
    /// Deleted near the start of every run that passes the guard check, and rewritten only when the
    /// game exits with a non-zero or unknown code, so its presence always belongs to the latest
    /// finished game.
    /// </summary>
    public const string ExitFileName = "game-exit.txt";

    /// <summary>
    /// Removed from the report at the start of each run so values from an earlier run never sit
    /// beside the current one; a key that a later step never reaches stays absent instead of stale.
    /// </summary>
    private static readonly string[] GameKeys =
    {
        "JAVA_INSIDE_ROOT", "NEO_PATH", "NEO_PATCHED_MATCH_PIN", "NEO_PICKED_UP_LINES", "NEO_SKIPPED_ALREADY",
        "XMX_MB", "QUICKPLAY_TARGET", "WINDOW_HIDDEN_DURING_GAME", "GAME_EXIT_CODE", "GAME_EXIT_MESSAGE",
        "WINDOW_SHOWN_AFTER_EXIT", "REALMS_GUARD", "REALMS_TRAP_V6", "REALMS_TRAP_HITS",
        "KEYS_TOTAL", "KEYS_SET", "KEYS_ALREADY", "KEYS_ADDED", "KEYS_REFUSED", "KEYS_SKIPPED",
        "KEYS_FILE_WRITTEN", "KEYS_VERDICT", "REBIND_TOTAL", "REBIND_DONE", "REBIND_CHANGED", "REBIND_ALREADY",
        "REBIND_PERSONAL", "REBIND_ABSENT", "REBIND_FRESH", "REBIND_BUSY", "REBIND_FILE_WRITTEN", "REBIND_VERDICT",
        "HSPERF_FOUND", "HSPERF_DELETED", "HSPERF_KEPT", "HSPERF_FAILED",
        "HSERR_FOUND", "HSERR_SCRUBBED", "HSERR_FAILED",
        "MODS_MOVED", "MODS_MOVE_FAILED",
        "RAM_GB", "MEM_SOURCE", "MEM_LOW_RAM", "GAME_CRASH",
        "DRASL_DOWN_ROW", "DRASL_DOWN_VERDICT", "SLP_SECURE",
    };

    /// <summary>Ключи листка последнего запуска: игровые, затем GAME_STARTED и STAGE.</summary>
    public static IReadOnlyList<string> PlayResultKeys { get; } =
        Array.AsReadOnly<string>([.. GameKeys, "GAME_STARTED", "STAGE"]);

    /// <summary>
    /// All fields are set once in the constructor; the runner keeps no per-run state in fields, so
    /// the locals of RunAsync carry everything for one run.
    /// </summary>
    private readonly GameLayout _layout;
    private readonly IPlaySteps _steps;
    private readonly IGameWindow _window;
    private readonly LauncherLog _log;
    private readonly RunReport _report;
    private readonly int _serverPort;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// A factory rather than an instance, so each run gets its own trap, which StopTrap disposes
    /// after that run.
    /// </summary>
    private readonly Func<IRealmsTrap> _trap;
    private readonly CrashScanner _crash;
    private readonly GameGuard _guard;
    private readonly HsErrScrubber _hsErr;

    public GameRunner(GameLayout layout, IPlaySteps steps, IGameWindow window, LauncherLog log, RunReport report,
        int serverPort = GamePins.ServerPort, Func<DateTimeOffset>? now = null, Func<IRealmsTrap>? realmsTrap = null,
        CrashScanner? crash = null, GameGuard? guard = null, HsErrScrubber? hsErr = null)
    {
        // Ловушка Realms по умолчанию — на петле, порт 8080.
        _trap = realmsTrap ?? (() => LoopbackRealmsTrap.Start(8080));
        // Each collaborator is optional; a null argument gets a default built over the same layout
        // and log, which lets tests replace any one of them.
        _crash = crash ?? new CrashScanner(layout, log);
        _guard = guard ?? new GameGuard(layout, SystemProcessProbe.Instance, log, null);
        _hsErr = hsErr ?? new HsErrScrubber(log);
        _layout = layout;
        _steps = steps;
        _window = window;
        _log = log;
        _report = report;
        _serverPort = serverPort;
        _now = now ?? (() => DateTimeOffset.Now);
        // Computed once from the fixed host and the given port; the same string goes into the
        // report, the launch log line and the running game.
        QuickPlayTarget = LaunchArgs.QuickPlayAddress(GamePins.ServerHost, serverPort);
    }

    /// <summary>Адрес сервера, куда игра заходит сразу после старта.</summary>
    public string QuickPlayTarget { get; }

    public string ExitFile => Path.Combine(_layout.Logs, ExitFileName);

    /// <summary>Что пишет строка прогресса на шаге склада.</summary>
    public static string SyncStageText(SyncProgress p) => p.Stage switch
    {
        SyncStage.CheckingUpdates => TextCheckingUpdates,
        SyncStage.CheckingFiles => TextCheckingFiles,
        SyncStage.Downloading => "Качаю пак: " + p.Done + " из " + p.Total,
        _ => "Пак на месте",
    };

    /// <summary>
    /// Cancellation is never turned into a result: every catch filters out
    /// OperationCanceledException when ct is cancelled, so it reaches the caller. CheckSessionAsync
    /// and SyncAsync are not wrapped at all, so any of their exceptions propagate too.
    /// </summary>
    public async Task<PlayResult> RunAsync(IProgress<PlayProgress> progress, CancellationToken ct = default)
    {
        foreach (var key in GameKeys)
            _report.Remove(key);

        // Stays "0" on every early return and flips to "1" only once a game process exists, so the
        // report tells whether the game ever started.
        Set("GAME_STARTED", "0");

        // Checked before the exit file is touched, so a still-running game keeps its exit file and
        // the run ends with GameRunning.
        var guard = _guard.Check();
        Set("GAME_GUARD", GameGuard.ReportValue(guard));
        if (guard == GameGuardState.GameRunning)
            return Fail(PlayOutcome.GameRunning, "Игра ещё запущена — закрой её и нажми «Играть»",
                LauncherErrorCode.GameRunning);

        // Removes the previous game's exit file so a later failure cannot leave an old code
        // looking current; a missing file is not an error for File.Delete, and other failures are
        // only logged.
        TryDelete(ExitFile);

        Step(progress, PlayStage.Session, TextChecking);
        var gate = await _steps.CheckSessionAsync(ct).ConfigureAwait(false);
        // The row goes in as its integer value plus a text verdict; both are overwritten below if
        // the emergency branch turns out not to apply.
        Set("DRASL_DOWN_ROW", ((int)gate.Row).ToString(CultureInfo.InvariantCulture));
        Set("DRASL_DOWN_VERDICT", DraslDown.ReportValue(gate.Row));
        if (gate.Signal is { } signal)
            Set("SLP_SECURE", ServerStatus.SecureReportValue(signal));
        // No session means no launch: NeedsLogin picks the outcome, and the gate's own code wins
        // over the fallback chosen by SessionCode.
        if (gate.Session is null)
            return Fail(gate.NeedsLogin ? PlayOutcome.NeedsLogin : PlayOutcome.Failed,
                gate.Error ?? "Нужно войти заново", SessionCode(gate));

        var session = gate.Session;
        string? warning = null;

        // The emergency branch never calls SyncAsync; it launches whatever is installed, and only
        // if all three conditions in the check below hold.
        if (gate.IsEmergency)
        {
            // Аварийный вход берётся, только если вход дал заглушку, строка 5 и сервер в «выкл»;
            // иначе запуск отменяется.
            if (!IsStub(session) || gate.Row != DraslDownRow.Play || gate.Signal != SecureSignal.Off)
            {
                // Это не ветка «сервер лёг»: строку в отчёте сбрасываем.
                Set("DRASL_DOWN_ROW", ((int)DraslDownRow.NotThisBranch).ToString(CultureInfo.InvariantCulture));
                Set("DRASL_DOWN_VERDICT", DraslDown.ReportValue(DraslDownRow.NotThisBranch));
                _report.Remove("SLP_SECURE");
                _log.Error("аварийные ворота без заглушки, не строки 5 или без «выкл» — запуск отменён (D-06)");
                return Fail(PlayOutcome.Failed, gate.Error ?? SessionService.TextUnavailable,
                    gate.Code ?? LauncherErrorCode.SessionUnavailable);
            }
            // Only STAGE is set here, not a progress line; the user sees text only when the gate
            // carries a warning.
            Stage(PlayStage.Sync);
            warning = gate.Warning;
            _log.Warn("вход молчит, сервер в «выкл» — запускаю установленную версию без склада (D-06, строка 5)");
            if (warning is not null)
                progress.Report(new PlayProgress(PlayStage.Sync, warning, 0, 0));
        }
        else
        {
            // Заглушка на обычном пути — сбой, не аварийный запуск.
            if (IsStub(session))
            {
                _log.Error("обычные ворота с заглушкой вместо токена — запуск отменён (D-06)");
                return Fail(PlayOutcome.Failed, SessionService.TextUnavailable,
                    LauncherErrorCode.SessionUnavailable);
            }

            Step(progress, PlayStage.Sync, TextCheckingUpdates);
            // Sync needs the real access token, which is why a stub token is refused just above
            // before this call.
            var synced = await _steps.SyncAsync(session.AccessToken, PlayProgress.Bridge(progress), ct).ConfigureAwait(false);
            // The default label sits before Ok but C# matches by value, not order, so only Ok and
            // the store-down case continue; for example DoorRejected fails with the DoorRejected
            // code and LocalLink fails with a null code.
            switch (synced.Outcome)
            {
                case SyncOutcome.StoreDownPlayedInstalled:
                    warning = synced.Text; // установленное, с пометкой
                    _log.Warn("склад не ответил — играю на установленной версии (D-16)");
                    progress.Report(new PlayProgress(PlayStage.Sync, synced.Text, 0, 0));
                    break;
                case SyncOutcome.TooOld:
                    return Fail(PlayOutcome.TooOld, synced.Text, LauncherErrorCode.TooOld);
                case SyncOutcome.Relogin:
                    return Fail(PlayOutcome.NeedsLogin, synced.Text, LauncherErrorCode.Relogin);
                default:
                    return Fail(PlayOutcome.Failed, synced.Text, SyncCode(synced.Outcome));
                case SyncOutcome.Ok:
                    break;
            }

            // A refreshed token makes the earlier session stale, so the gate is read again; if the
            // session is now emergency or a stub, the run stops rather than launching an emergency
            // game after a normal sync.
            if (synced.TokenRefreshed)
            {
                gate = await _steps.CheckSessionAsync(ct).ConfigureAwait(false);
                if (gate.Session is not null && (gate.IsEmergency || IsStub(gate.Session)))
                {
                    _log.Warn("вход лёг посреди синхронизации — аварийная ветка в обычный запуск не берётся (D-06)");
                    return Fail(PlayOutcome.Failed, SessionService.TextUnavailable,
                        LauncherErrorCode.SessionUnavailable);
                }
                if (gate.Session is null)
                    return Fail(gate.NeedsLogin ? PlayOutcome.NeedsLogin : PlayOutcome.Failed,
                        gate.Error ?? "Нужно войти заново", SessionCode(gate));
                session = gate.Session;
            }
        }

        Step(progress, PlayStage.Prepare, "Готовлю настройки…");
        PrepareResult prepared;
        try
        {
            // Preparation is the only step whose failure does not stop the run; its result feeds
            // the memory size and the crash-to-error mapping later.
            prepared = await _steps.PrepareAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!Cancelled(ex, ct))
        {
            // Подготовка упала — играем с осторожной памятью, а не бросаем запуск.
            _log.Error("подготовка инстанса упала — играю с осторожной памятью", ex);
            // The fallback is built from empty or refused step results and a memory plan with no
            // known byte count, so WriteTo, XMX_MB and CrashError still have values to work with.
            prepared = new PrepareResult(ModsBakResult.Nothing, KeysStepResult.Empty(0), MemoryPlan.ForBytes(null),
                RebindStepResult.Refused(0), null, null);
        }
        // Runs on both the real and the fallback result, so the report always holds the
        // preparation keys before installing begins.
        prepared.WriteTo(_report, _log);

        string javaw;
        try
        {
            Step(progress, PlayStage.Java, TextJava);
            // Java comes first because the Minecraft step returns the javaw path that NeoForge and
            // the game launch both need.
            await _steps.InstallJavaAsync(Files(progress, PlayStage.Java, TextJava), ct).ConfigureAwait(false);
            Step(progress, PlayStage.Minecraft, TextMinecraft);
            javaw = await _steps.InstallMinecraftAsync(Files(progress, PlayStage.Minecraft, TextMinecraft), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!Cancelled(ex, ct))
        {
            _log.Error("установка Java/Minecraft не удалась", ex);
            // A GameInstallException already carries user text and is shown as is; any other
            // exception gets the generic install message.
            return Fail(PlayOutcome.Failed,
                ex is GameInstallException gie ? gie.Message : TextInstallFailed, LauncherErrorCode.InstallFailed);
        }

        Step(progress, PlayStage.NeoForge, TextNeoForge);
        NeoForgeResult neoForge;
        try
        {
            // Exceptions and a non-Ok result are handled apart: exceptions end the run at once,
            // while a non-Ok result gets exactly one retry and only the second attempt's values
            // are kept.
            neoForge = await _steps.InstallNeoForgeAsync(javaw, ct).ConfigureAwait(false);
            if (!neoForge.Ok)
            {
                // Не встал — одна повторная попытка.
                _log.Warn("NeoForge не встал (код " + neoForge.ExitCode + ", пин " + (neoForge.MatchPin ? "сошёлся" : "не сошёлся")
                         + ") — переустанавливаю один раз");
                neoForge = await _steps.InstallNeoForgeAsync(javaw, ct).ConfigureAwait(false);
            }
        }
        catch (GameInstallException gie)
        {
            _log.Error("NeoForge: " + gie.Message);
            return Fail(PlayOutcome.Failed, gie.Message, LauncherErrorCode.NeoForgeFailed);
        }
        catch (Exception ex) when (!Cancelled(ex, ct))
        {
            _log.Error("установка NeoForge упала", ex);
            return Fail(PlayOutcome.Failed, TextNeoForgeFailed, LauncherErrorCode.NeoForgeFailed);
        }
        // Written before the Ok check, so a failed install still leaves its path, pin match and
        // line counts in the report.
        Set("NEO_PATH", neoForge.PathName);
        Set("NEO_PATCHED_MATCH_PIN", neoForge.MatchPin ? "1" : "0");
        Set("NEO_PICKED_UP_LINES", neoForge.PickedUpLines.ToString(CultureInfo.InvariantCulture));
        Set("NEO_SKIPPED_ALREADY", neoForge.SkippedAlready ? "1" : "0");
        if (!neoForge.Ok)
            return Fail(PlayOutcome.Failed, TextNeoForgeFailed, LauncherErrorCode.NeoForgeFailed);

        Step(progress, PlayStage.Launch, TextLaunch);
        Set("XMX_MB", prepared.MaxRamMb.ToString(CultureInfo.InvariantCulture));
        Set("QUICKPLAY_TARGET", QuickPlayTarget);

        // Ловушка Realms поднимается до старта игры и гасится после выхода.
        var trap = StartTrap();
        // Taken just before launch in UTC; the crash scan uses it, and the hs_err scrub widens it
        // by five seconds earlier.
        var startedAt = DateTime.UtcNow;
        IGameProcess game;
        try
        {
            // The emergency flag from the final gate is passed through, so the launch itself knows
            // the run skipped sync.
            game = await _steps.StartGameAsync(javaw, session, _serverPort, prepared.MaxRamMb, gate.IsEmergency, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!Cancelled(ex, ct))
        {
            StopTrap(trap);
            _log.Error("игра не запустилась", ex);
            return Fail(PlayOutcome.Failed, ex is GameInstallException gie ? gie.Message : TextLaunchFailed, LauncherErrorCode.LaunchFailed);
        }
        catch
        {
            StopTrap(trap);
            throw;
        }

        // Disposing the process handle here covers both the clean and the error return paths
        // below.
        using (game)
        {
            Set("GAME_STARTED", "1");
            // Falls back to javaw when the process cannot report its own executable, so game.json
            // and JAVA_INSIDE_ROOT always get a path.
            var exe = game.ExecutablePath ?? javaw;
            RecordGame(game, exe);
            Set("JAVA_INSIDE_ROOT", JavaVanillaStep.IsInsideDir(_layout.Runtime, exe) ? "1" : "0");
            _log.Info("игра запущена: сервер " + QuickPlayTarget
                     + (gate.IsEmergency ? ", аварийный режим без склада (D-06)"
                        : warning is null ? string.Empty : ", без проверки обновлений (D-16)"));

            // Stays null when waiting throws, which is what later produces UNKNOWN in the report
            // and keeps game.json for the guard.
            int? code = null;
            try
            {
                // Пока игра идёт, окно лаунчера спрятано.
                await _window.HideAsync().ConfigureAwait(false);
                Set("WINDOW_HIDDEN_DURING_GAME", "1");
                Step(progress, PlayStage.Running, TextRunning);
                // If ct is cancelled here the exception propagates, but the finally block still
                // shows the window, stops the trap and scrubs JVM reports.
                code = await game.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception wex) when (!Cancelled(wex, ct))
            {
                // Код выхода неизвестен — в отчёт пойдёт UNKNOWN.
                _log.Error("ожидание игры прервалось", wex);
            }
            finally
            {
                // Факт выхода есть ровно тогда, когда code — не null; иначе game.json остаётся сторожу.
                if (code is not null)
                    _guard.ClearGame();
                else
                    _log.Warn("выход игры не подтверждён — game.json оставлен сторожу");

                // Runs in finally so the launcher window returns even when waiting failed or was
                // cancelled.
                await _window.ShowAsync().ConfigureAwait(false);
                Set("WINDOW_SHOWN_AFTER_EXIT", "1");
                StopTrap(trap);
                try
                {
                    // Looks in logs, instance and tmp, handing the scrubber the session access
                    // token; a scrub failure is logged and never changes the result.
                    _hsErr.Scrub(new[] { _layout.Logs, _layout.Instance, _layout.Tmp }, startedAt.AddSeconds(-5), session.AccessToken);
                }
                catch (Exception hex) when (!(hex is OperationCanceledException))
                {
                    _log.Warn("аварийные отчёты JVM после выхода не вычищены (" + hex.GetType().Name + ")");
                }
            }

            Stage(PlayStage.Exited);
            var codeText = code?.ToString(CultureInfo.InvariantCulture) ?? "UNKNOWN";
            Set("GAME_EXIT_CODE", codeText);
            var crash = ScanCrash(startedAt, code);
            Set("GAME_CRASH", CrashScanner.ReportValue(crash));
            // Clean only when both agree: for example code 0 with an out-of-memory line in the log
            // still takes the error path.
            if (code == 0 && crash == CrashCause.None)
            {
                Set("GAME_EXIT_MESSAGE", "NONE");
                _log.Info("игра закрылась: код 0");
                return new PlayResult(PlayOutcome.Exited, null, 0, warning);
            }

            // exit!=0 → файл с кодом; exit==0 с ошибкой в журнале → файл не трогаем.
            Set("GAME_EXIT_MESSAGE", "ERROR");
            // A null code compares unequal to 0, so an unconfirmed exit writes exit_code=UNKNOWN;
            // code 1 writes exit_code=1; code 0 with a crash writes no file.
            if (code != 0)
            {
                _log.Warn("игра закрылась с ошибкой: код " + codeText);
                WriteExitFile(codeText);
            }
            else
                _log.Warn("игра закрылась с кодом 0, но в журнале нехватка памяти");

            // Явный класс сбоя (OOM/OFF_HEAP/GPU) важнее общего GAME_CRASH.
            var error = CrashError(crash, prepared.Memory);
            var message = error == LauncherErrorCode.GameCrash
                ? LauncherErrors.GameCrashText(code, true)
                : LauncherErrors.Get(error).Text;
            return new PlayResult(PlayOutcome.ExitedWithError, message, code, warning) { ErrorCode = error };
        }
    }

    /// <summary>
    /// True only when the caller's token was actually cancelled; an OperationCanceledException from
    /// some inner timeout counts as an ordinary failure and goes to the catch blocks.
    /// </summary>
    private static bool Cancelled(Exception ex, CancellationToken ct) => ex is OperationCanceledException && ct.IsCancellationRequested;

    private void RecordGame(IGameProcess game, string exe)
    {
        int? pid;
        // Reading the id can throw if the process is gone or the platform cannot supply it; both
        // cases just skip game.json.
        try { pid = game.ProcessId; }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException) { pid = null; }
        if (pid is { } value)
        {
            // game.json привязан к pid и exe игры.
            _guard.RecordGame(value, exe, null);
            return;
        }
        _log.Warn("номер процесса игры не узнать — game.json не записан");
    }

    /// <summary>Сбой разбора с ненулевым кодом не маскируем под чистое закрытие.</summary>
    private CrashCause ScanCrash(DateTime startedAtUtc, int? code)
    {
        try
        {
            // Passes the exit code along so the scanner can weigh it together with what it finds
            // in the logs.
            return _crash.Scan(startedAtUtc, code);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            _log.Warn("разбор выхода игры упал: " + ex.GetType().Name);
            // When parsing fails, a zero code is still taken as a clean exit, but a non-zero code
            // is reported as a generic crash, never as clean.
            return code == 0 ? CrashCause.None : CrashCause.Generic;
        }
    }

    /// <summary>Явный класс важнее общего exit!=0.</summary>
    public static LauncherErrorCode CrashError(CrashCause cause, MemoryChoice memory) => cause switch
    {
        CrashCause.Oom => memory.Gb >= memory.MaxGb ? LauncherErrorCode.GameOomAtMax : LauncherErrorCode.GameOom,
        CrashCause.OffHeap => LauncherErrorCode.GameOffHeap,
        CrashCause.Gpu => LauncherErrorCode.GameGpu,
        _ => LauncherErrorCode.GameCrash,
    };

    /// <summary>
    /// Ловушка Realms. Порт занят или исключён — игра запускается как обычно, исход идёт в отчёт;
    /// ловушку создать не вышло — её нет, запуск не прерывается.
    /// </summary>
    private IRealmsTrap? StartTrap()
    {
        // Returns null only when the factory throws one of the listed exception types; any other
        // exception type escapes and ends the run.
        IRealmsTrap trap;
        try
        {
            trap = _trap();
        }
        catch (Exception ex) when (ex is SocketException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _log.Warn("ловушка Realms не поднялась: " + ex.GetType().Name);
            Set("REALMS_GUARD", "TRAP_FAILED");
            return null;
        }

        // A created trap is returned even when it is not listening, so StopTrap still records its
        // hits and disposes it; an unknown state reports as TRAP_FAILED.
        Set("REALMS_GUARD", trap.State switch
        {
            RealmsGuardState.Trap => "TRAP",
            RealmsGuardState.PortBusy => "PORT_BUSY",
            RealmsGuardState.PortExcluded => "PORT_EXCLUDED",
            _ => "TRAP_FAILED",
        });
        Set("REALMS_TRAP_V6", trap.Ipv6 ? "1" : "0");
        if (trap.State != RealmsGuardState.Trap)
            _log.Warn("ловушка Realms: " + trap.State + " — запускаю как обычно");
        return trap;
    }

    private void StopTrap(IRealmsTrap? trap)
    {
        // Hits are read before Dispose, since after disposal the trap is no longer counting.
        if (trap is null) return;
        Set("REALMS_TRAP_HITS", trap.Hits.ToString(CultureInfo.InvariantCulture));
        trap.Dispose();
    }

    private void TryDelete(string path)
    {
        // Used only for the exit file; a failed delete is logged and the run goes on.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn(Path.GetFileName(path) + " не стёрся: " + ex.GetType().Name);
        }
    }

    private void Step(IProgress<PlayProgress> progress, PlayStage stage, string text)
    {
        // STAGE is written before the progress report, so the report is never behind what the user
        // sees; zero counts mean no file bar.
        Stage(stage);
        progress.Report(new PlayProgress(stage, text, 0, 0));
    }

    /// <summary>
    /// The enum name is upper-cased, for example PlayStage.NeoForge becomes NEOFORGE.
    /// </summary>
    private void Stage(PlayStage stage) => Set("STAGE", stage.ToString().ToUpperInvariant());

    private PlayResult Fail(PlayOutcome outcome, string text, LauncherErrorCode? code)
    {
        Stage(PlayStage.Failed);
        _log.Warn("«Играть» остановлено: " + text);
        // Failures carry no exit code and no warning, since the game either never ran or its
        // warning no longer matters.
        return new PlayResult(outcome, text, null, null) { ErrorCode = code };
    }

    /// <summary>
    /// Ordinal comparison, so only an exact match with the stub token counts as a stub.
    /// </summary>
    private static bool IsStub(LaunchSession session) => string.Equals(session.AccessToken, DraslDown.StubToken, StringComparison.Ordinal);

    /// <summary>Код каталога для отказа входа: код ворот, иначе RELOGIN или SESSION_UNAVAILABLE.</summary>
    private static LauncherErrorCode SessionCode(SessionGate gate)
        => gate.Code ?? (gate.NeedsLogin ? LauncherErrorCode.Relogin : LauncherErrorCode.SessionUnavailable);

    /// <summary>Коды каталога для провалов синхронизации. LocalLink — null: кода у него нет.</summary>
    public static LauncherErrorCode? SyncCode(SyncOutcome outcome) => outcome switch
    {
        SyncOutcome.StoreDownNoInstall => LauncherErrorCode.StoreDownNoInstall,
        SyncOutcome.StoreDownPlayedInstalled => LauncherErrorCode.StoreDownPlayedInstalled,
        SyncOutcome.TooOld => LauncherErrorCode.TooOld,
        SyncOutcome.Relogin => LauncherErrorCode.Relogin,
        SyncOutcome.DoorRejected => LauncherErrorCode.DoorRejected,
        SyncOutcome.LocalLink => null,
        _ => LauncherErrorCode.StoreRefused,
    };

    /// <summary>
    /// Each install step gets its own bridge fixed to its stage and text, so file counts appear
    /// under the right heading.
    /// </summary>
    private static IProgress<InstallProgress> Files(IProgress<PlayProgress> to, PlayStage stage, string text) => new FilesBridge(to, stage, text);

    private void WriteExitFile(string code)
    {
        try
        {
            Directory.CreateDirectory(_layout.Logs);
            // Two lines, key=value, newline-terminated; the time comes from the injectable clock
            // and carries its UTC offset.
            var body = "exit_code=" + code + "\ntime=" + _now().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) + "\n";
            // UTF-8 without a byte order mark, so the first key reads as plain exit_code.
            File.WriteAllText(ExitFile, body, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write only costs the file; the error result is still returned.
            _log.Warn("game-exit.txt не записался: " + ex.GetType().Name);
        }
    }

    private void Set(string key, string value)
    {
        // A report that rejects a key or value is logged and ignored, so report problems never
        // stop a run.
        try { _report.Set(key, value); }
        catch (ArgumentException ex) { _log.Error("отчёт last-run отказал ключу " + key, ex); }
    }

    private sealed class FilesBridge(IProgress<PlayProgress> to, PlayStage stage, string text) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value)
        {
            // Reports with no known total are dropped, so the line keeps its plain stage text
            // instead of showing 0 of 0.
            if (value.FilesTotal > 0)
                to.Report(new PlayProgress(stage, text, value.FilesDone, value.FilesTotal));
        }
    }
}
