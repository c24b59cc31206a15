/*
 * Synchronizes the game pack with the store and reports how the run ended. RunAsync takes the
 * version either from a pin in the hidden settings or from the store pointer. It then gets the
 * manifest from the installed state when version and sha match, or downloads it and checks its
 * sha256. Next it snapshots the disk, plans with SyncPlanner and executes the plan with
 * SyncExecutor. When the store cannot be reached, OfflineAsync checks the installed files against
 * their own manifest without network; CheckInstalledAsync reuses that path and PointerSeenAsync
 * only compares versions. A 401 goes through RunContext, which allows one session refresh per run,
 * and each RunAsync return passes through Finish, which writes report keys, a log line and the
 * TokenRefreshed flag.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Melrotec.Core.Auth;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Overrides;

namespace Melrotec.Core.Sync;

/// <summary>
/// Синхронизация пака игры со складом. Версия берётся из указателя склада или из скрытой настройки.
/// Манифест сверяется по sha256, затем файлы instance/ планируются и докачиваются. Если склад
/// недоступен, а версия установлена, файлы проверяются без сети и игра идёт на установленной версии.
///
/// 401 на манифесте или объекте: сессия обновляется один раз за прогон, затем запрос повторяется.
/// Склад отверг тот же токен, который сервер входа считает годным, — DoorRejected. Обновить сессию
/// не удалось — Relogin.
/// </summary>
public sealed class SyncService
{
    /// <summary>Плашка «пак на месте».</summary>
    public const string TextDone = "Пак на месте";

    /// <summary>Склад недоступен, установленная версия цела.</summary>
    public const string TextPlayedInstalled = "Не удалось проверить обновления — запускаю установленную версию";

    /// <summary>Склад недоступен, установленной версии нет.</summary>
    public const string TextStoreDown = "Склад недоступен, попробуй позже";

    /// <summary>Склад недоступен, а установленные файлы пака разошлись с манифестом.</summary>
    public const string TextStoreDownBroken = "Склад недоступен, а файлы пака повреждены — попробуй позже";

    /// <summary>Сессию обновить не удалось — нужен новый вход.</summary>
    public const string TextRelogin = "Нужно войти заново";

    /// <summary>Пак на складе не прошёл проверку. Подробность — в журнале.</summary>
    public const string TextRefused = "Пак на складе не прошёл проверку — напиши Олегу";

    /// <summary>Склад отверг токен, который сервер входа считает годным.</summary>
    public const string TextDoorRejected =
        "Склад не принял вход, хотя сервер входа его принял — попробуй ещё раз," +
        " а если не выйдет — напиши Олегу";

    /// <summary>Папка игры — ссылка на другую папку или облачная папка.</summary>
    public const string TextLocalLink =
        "В папке игры есть ссылка на другую папку (или это облачная папка)" +
        " — выбери обычную папку на диске";

    private readonly SyncPaths _paths;
    private readonly StoreClient _store;
    private readonly string _ownVersion;
    private readonly OverridesLoad _overrides;
    /// <summary>
    /// Shared by all runs on this instance: RunAsync resets it at the start, RunContext sets it
    /// only when the refresh returns a different token, and Finish copies it into the result.
    /// </summary>
    private bool _tokenRefreshed;
    private readonly LauncherLog _log;
    private readonly RunReport _report;

    /// <summary>
    /// Optional dependencies fall back to no-op defaults (no overrides, silent log, detached
    /// report); delay and mover go to the Downloader, freeSpace and stepHook to the SyncExecutor.
    /// </summary>
    public SyncService(
        SyncPaths paths,
        StoreClient store,
        string ownVersion,
        OverridesLoad? overrides = null,
        LauncherLog? log = null,
        RunReport? report = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IFileMover? mover = null,
        Func<string, long?>? freeSpace = null,
        Action<string>? stepHook = null)
    {
        _paths = paths;
        _store = store;
        _ownVersion = ownVersion;
        _overrides = overrides ?? OverridesLoad.None;
        _log = log ?? LauncherLog.None;
        _report = report ?? RunReport.Detached();
        // The downloader is built first because the executor takes it; both share the same store
        // client and log.
        _dl = new Downloader(store, delay, mover, _log);
        _exec = new SyncExecutor(_dl, _log, freeSpace, stepHook);
        // SyncState reads and writes the installed record and pending list under the state folder.
        _state = new SyncState(paths.State);
    }

    private readonly Downloader _dl;
    private readonly SyncExecutor _exec;
    private readonly SyncState _state;

    /// <summary>
    /// Собирает SyncService на раскладке игры: те же папки, журнал и отчёт, что у остального лаунчера.
    /// </summary>
    public static SyncService ForLayout(GameLayout layout, OverridesLoad overrides, LauncherLog log, RunReport report)
    {
        // A new HTTP client is created for each service built this way; the launcher's own version
        // is used for the pointer and manifest version checks.
        return new SyncService(
            SyncPaths.From(layout),
            new StoreClient(StoreClient.CreateHttpClient(), log: log),
            LauncherInfo.Version,
            overrides, log, report);
    }

    /// <summary>
    /// Поставщик свежего токена для синхронизации: проверяет сессию и отдаёт её токен, если играть
    /// можно; иначе null — «обновить не вышло».
    /// </summary>
    public static Func<CancellationToken, Task<string?>> RefreshVia(SessionService sessions) =>
        async ct =>
        {
            // A session that cannot play yields null, which RefreshTokenAsync treats as a failed
            // refresh; the code relies on Session being present whenever CanPlay is true.
            var outcome = await sessions.EnsureSessionAsync(ct: ct).ConfigureAwait(false);
            return outcome.CanPlay ? outcome.Session!.AccessToken : null;
        };

    /// <summary>
    /// Полный прогон синхронизации. <paramref name="token"/> — bearer сессии для склада;
    /// <paramref name="refreshToken"/> — поставщик свежего токена на случай 401.
    ///
    /// Порядок: указатель (или закреплённая версия), манифест (из установленной версии, если sha
    /// совпадает, иначе со склада с проверкой sha256), снимок файлов, план и его исполнение.
    /// Склад лёг посреди синхронизации — проверка того, что уже установлено, без сети.
    /// </summary>
    public async Task<SyncResult> RunAsync(
        string token,
        Func<CancellationToken, Task<string?>>? refreshToken = null,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The context carries a mutable copy of the token, so a refreshed token replaces it for
        // every later manifest and object request in this run.
        var context = new RunContext
        {
            refreshToken = refreshToken,
            ct = ct,
            service = this,
            token = token,
        };
        var stats = new SyncStats();
        _tokenRefreshed = false;
        // TEST_MODE is reported before the overrides check, so it appears even when the hidden
        // settings are broken.
        Rep("TEST_MODE", _overrides.TestMode ? "1" : "0");
        // Broken hidden settings refuse the run before any disk or network access, with no version
        // in the result.
        if (_overrides.Error is not null)
        {
            return Finish(new SyncResult(
                SyncOutcome.Refused,
                Version: null, Text: "Скрытая настройка overrides.json испорчена: " + _overrides.Error,
                Stats: stats));
        }
        context.refreshed = false;
        try
        {
            // Loaded once and used three ways: to reuse the manifest, as the previous manifest for
            // planning, and for the offline fallback if the pointer or manifest fails.
            var installed = _state.LoadInstalled();

            progress?.Report(new SyncProgress(SyncStage.CheckingUpdates, 0, 0));
            string version;
            string expectSha;
            // A pinned version skips the pointer request entirely, including its launcher-version
            // check.
            var o = _overrides.Value;
            if (o?.PackVersion is not null)
            {
                // Версия закреплена скрытой настройкой.
                Rep("SYNC_SOURCE", "OVERRIDE");
                version = o.PackVersion;
                // The expected sha comes from the pin itself; the null-forgiving access relies on
                // the loader always supplying it together with PackVersion.
                expectSha = o.PackManifestSha256!;
            }
            else
            {
                Rep("SYNC_SOURCE", "POINTER");
                // Any pointer reply that is not Ok, whatever its status code, sends the run to the
                // offline path rather than to a refusal.
                var ptr = await _store.GetPointerAsync(ct).ConfigureAwait(false);
                if (!ptr.Ok)
                {
                    return Finish(await OfflineAsync(installed, stats, ct).ConfigureAwait(false));
                }
                // Parsing takes the launcher's own version; a TooOld verdict gets its own outcome,
                // and every other non-Ok verdict becomes Refused.
                var parsed = Melrotec.Core.Contract.Pointer.Parse(ptr.Body!, _ownVersion);
                _log.Info("указатель: " + parsed.Reason);
                if (parsed.Verdict == ContractVerdict.TooOld)
                {
                    Rep("MIN_LAUNCHER", "TOO_OLD");
                    return Finish(new SyncResult(SyncOutcome.TooOld,
                        Version: null, Text: "Лаунчер устарел — скачай новую версию", Stats: stats));
                }
                if (parsed.Verdict != ContractVerdict.Ok)
                {
                    return Finish(new SyncResult(SyncOutcome.Refused, Version: null, Text: TextRefused, Stats: stats));
                }
                Rep("MIN_LAUNCHER", "OK");
                version = parsed.Pointer!.Version;
                expectSha = parsed.Pointer.ManifestSha256;
            }
            Rep("SYNC_VERSION", version);
            // Reuse needs both the same version and the same sha: for example, installed 1.4 with
            // sha X and pointer 1.4 with sha X skips the download, but pointer 1.4 with sha Y
            // downloads the republished manifest.
            Manifest manifest;
            byte[] manifestBytes;
            // Манифест установленной версии берётся из state/, если версия и sha совпадают;
            // иначе — со склада. 401 на манифесте — обновить сессию и повторить.
            if (installed is not null && installed.Record.Version == version
                && installed.Record.ManifestSha256 == expectSha)
            {
                manifest = installed.Manifest;
                manifestBytes = installed.Bytes;
            }
            else
            {
                StoreReply manifestReply;
                // The loop runs at most twice: the first 401 triggers a refresh and a retry, and a
                // second 401 finds the refresh already used, so RefreshTokenAsync returns Failed
                // and the run ends with Relogin.
                while (true)
                {
                    manifestReply = await _store.GetManifestAsync(version, context.token, ct).ConfigureAwait(false);
                    if (manifestReply.Code != 401)
                    {
                        break;
                    }
                    switch (await context.RefreshTokenAsync().ConfigureAwait(false))
                    {
                        case Refresh.SameToken:
                            return Finish(new SyncResult(SyncOutcome.DoorRejected, version, TextDoorRejected, stats));
                        case Refresh.Failed:
                            return Finish(new SyncResult(SyncOutcome.Relogin, version, TextRelogin, stats));
                        default:
                            break;
                    }
                }
                if (manifestReply.Code == 401)
                {
                    return Finish(new SyncResult(SyncOutcome.Relogin, version, TextRelogin, stats));
                }
                // Status 0 (no reply), any 5xx and 429 count as the store being down and fall back
                // to the installed version; other failures such as 403 or 404 refuse the version.
                if (manifestReply.Code == 0 || manifestReply.Code >= 500 || manifestReply.Code == 429)
                {
                    return Finish(await OfflineAsync(installed, stats, ct).ConfigureAwait(false));
                }
                if (!manifestReply.Ok)
                {
                    _log.Warn("манифест: ответ " + manifestReply.Code + " " + manifestReply.Problem);
                    return Finish(new SyncResult(SyncOutcome.Refused, version, TextRefused, stats));
                }
                // The hash is taken over the raw bytes before parsing and compared exactly, so
                // only a lowercase hex sha in the pointer or pin can match.
                if (Sha(manifestReply.Body!) != expectSha)
                {
                    _log.Warn("манифест: sha256 не совпал с указателем — версия отвергнута");
                    return Finish(new SyncResult(SyncOutcome.Refused, version, TextRefused, stats));
                }
                var parsedManifest = Manifest.Parse(manifestReply.Body!, version);
                _log.Info("манифест " + version + ": " + parsedManifest.Reason);
                if (parsedManifest.Verdict == ContractVerdict.TooOld)
                {
                    return Finish(new SyncResult(SyncOutcome.TooOld, version,
                        "Лаунчер устарел — скачай новую версию", stats));
                }
                if (parsedManifest.Verdict != ContractVerdict.Ok)
                {
                    return Finish(new SyncResult(SyncOutcome.Refused, version, TextRefused, stats));
                }
                manifest = parsedManifest.Manifest!;
                // The raw bytes go to the executor together with expectSha, alongside the parsed
                // manifest.
                manifestBytes = manifestReply.Body!;
            }
            // The file count is set here, before execution, so failures from the file loop still
            // report it.
            stats.Files = manifest.Files.Count;

            // 401 на объекте — обновить сессию и повторить проход со свежим снимком файлов.
            while (true)
            {
                // Each pass, including the retry after a token refresh, takes a fresh snapshot and
                // plan, because the executor may already have written files on the previous pass.
                // Manifest and objects share the same single refresh: if the manifest already used
                // it, a 401 on an object ends in Relogin.
                progress?.Report(new SyncProgress(SyncStage.CheckingFiles, 0, 0));
                var disk = SyncExecutor.Snapshot(_paths, manifest, ct);
                // The code treats a negative RehashMs as not measured, so only the first pass's
                // rehash time is kept.
                if (stats.RehashMs < 0)
                {
                    // В отчёт идёт время пересчёта первого прохода.
                    stats.RehashMs = disk.RehashMs;
                }
                // The planner sees the new manifest, the previously installed manifest (null on a
                // first install), the files and tools on disk, and any pending work recorded in
                // state.
                var plan = SyncPlanner.Plan(manifest, installed?.Manifest, disk.Files, disk.Tools, _state.LoadPending());
                try
                {
                    // A 401 on an object arrives as StoreUnauthorizedException, and a store outage
                    // during the run arrives as StoreDownException.
                    var exec = await _exec.ExecuteAsync(plan, manifest, manifestBytes, expectSha, _paths, _state,
                        context.token, progress, ct).ConfigureAwait(false);
                    Fill(stats, plan, exec);
                    break;
                }
                catch (StoreUnauthorizedException)
                {
                    switch (await context.RefreshTokenAsync().ConfigureAwait(false))
                    {
                        case Refresh.NewToken:
                            continue;
                        case Refresh.SameToken:
                            return Finish(new SyncResult(SyncOutcome.DoorRejected, version, TextDoorRejected, stats));
                        default:
                            return Finish(new SyncResult(SyncOutcome.Relogin, version, TextRelogin, stats));
                    }
                }
                catch (StoreDownException ex)
                {
                    _log.Warn("склад лёг посреди синхронизации: " + ex.Message);
                    // The installed record is loaded again because the executor was given _state,
                    // so the record may differ from the one read at the start.
                    return Finish(await OfflineAsync(_state.LoadInstalled(), stats, ct).ConfigureAwait(false));
                }
            }
            WriteHumanLog(version, stats);
            progress?.Report(new SyncProgress(SyncStage.Done, 0, 0));
            return Finish(new SyncResult(SyncOutcome.Ok, version, TextDone, stats));
        }
        catch (LocalFolderRefusedException ex)
        {
            // Raised when the game folder is a link to another folder or a cloud folder; the
            // version is left null.
            _log.Warn("папка игры: " + ex.Message);
            return Finish(new SyncResult(SyncOutcome.LocalLink, Version: null, Text: TextLocalLink, Stats: stats));
        }
        catch (SyncRefusedException ex)
        {
            // Only refusal messages that start with the disk-space prefix reach the user; every
            // other refusal shows the generic text and keeps its detail in the log.
            _log.Warn("синхронизация отвергнута: " + ex.Message);
            // Нехватку места показываем своим текстом.
            var text = ex.Message.StartsWith("Не хватает места", StringComparison.Ordinal)
                ? ex.Message
                : TextRefused;
            return Finish(new SyncResult(SyncOutcome.Refused, Version: null, Text: text, Stats: stats));
        }
        catch (StoreContractException ex)
        {
            _log.Warn("склад нарушил контракт: " + ex.Message);
            return Finish(new SyncResult(SyncOutcome.Refused, Version: null, Text: TextRefused, Stats: stats));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Messages that start with the antivirus prefix are shown as is; other disk and access
            // errors get a generic retry text.
            _log.Error("синхронизация: ошибка диска", ex);
            var text = ex.Message.StartsWith("Антивирус", StringComparison.Ordinal)
                ? ex.Message
                : "Не получилось записать файлы пака — закрой лаунчер и попробуй ещё раз";
            return Finish(new SyncResult(SyncOutcome.Refused, Version: null, Text: text, Stats: stats));
        }
    }

    /// <summary>
    /// Проверка установленной версии без сети: тот же путь, что при недоступном складе.
    /// </summary>
    public async Task<InstalledCheck> CheckInstalledAsync(CancellationToken ct = default)
    {
        // Shares OfflineAsync with RunAsync but skips Finish, so only SYNC_VERSION reaches the
        // report here.
        try
        {
            var installed = _state.LoadInstalled();
            var result = await OfflineAsync(installed, new SyncStats(), ct).ConfigureAwait(false);
            // Playable means StoreDownPlayedInstalled; a missing install or damaged files both
            // give false.
            return new InstalledCheck(
                result.Outcome == SyncOutcome.StoreDownPlayedInstalled, result.Version, result.Stats.RehashMs);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("проверка установленной версии без сети не удалась: " + ex.GetType().Name);
            return new InstalledCheck(false, null, -1);
        }
    }

    /// <summary>
    /// Быстрая выборка указателя в пределах бюджета: совпадает ли версия на складе с установленной.
    /// Не успел или склад не ответил — «молчит».
    /// </summary>
    public async Task<PointerSeen> PointerSeenAsync(
        string installedVersion, TimeSpan budget, CancellationToken ct = default)
    {
        // Broken hidden settings count as a different version, so the caller does not treat the
        // install as current.
        if (_overrides.Error is not null)
        {
            return PointerSeen.Different;
        }
        // A pinned version is compared without any network request.
        if (_overrides.Value?.PackVersion is { } pinned)
        {
            return string.Equals(pinned, installedVersion, StringComparison.Ordinal)
                ? PointerSeen.Same
                : PointerSeen.Different;
        }
        // Родительская отмена и истёкший бюджет различаются фильтром when.
        StoreReply reply;
        // The linked source cancels on the caller's token or after the budget, whichever comes
        // first.
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            limit.CancelAfter(budget);
            try
            {
                reply = await _store.GetPointerAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the budget expired; if the caller's token was cancelled, the
                // filter lets the exception propagate. For example, a 1500 ms budget with no reply
                // yields Silent and a warning giving 1500 ms.
                _log.Warn("указатель при аварии не успел за " + (int)budget.TotalMilliseconds + " мс — считаю, что молчит");
                return PointerSeen.Silent;
            }
        }
        // A failed reply of any kind means the store is silent, not that the version differs.
        if (!reply.Ok)
        {
            return PointerSeen.Silent;
        }
        try
        {
            var parsed = Melrotec.Core.Contract.Pointer.Parse(reply.Body!, _ownVersion);
            _log.Info("указатель при аварии: " + parsed.Reason);
            // Any non-Ok verdict, TooOld included, counts as Different; only an Ok pointer with an
            // ordinally equal version gives Same.
            return parsed.Verdict != ContractVerdict.Ok
                ? PointerSeen.Different
                : string.Equals(parsed.Pointer!.Version, installedVersion, StringComparison.Ordinal)
                    ? PointerSeen.Same
                    : PointerSeen.Different;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A pointer body that throws while parsing counts as Different rather than Silent,
            // because the store did answer.
            _log.Warn("указатель при аварии не разобрался: " + ex.GetType().Name);
            return PointerSeen.Different;
        }
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task; the snapshot happens on the
    /// calling thread.
    /// </summary>
    private Task<SyncResult> OfflineAsync(
        InstalledVersion? installed, SyncStats stats, CancellationToken ct)
    {
        // Without an installed record no files are checked, so RehashMs stays unmeasured and
        // Finish skips the plan counters.
        if (installed is null)
        {
            // Установленной версии нет — играть нечем.
            return Task.FromResult(new SyncResult(
                SyncOutcome.StoreDownNoInstall, Version: null, Text: TextStoreDown, Stats: stats));
        }
        // Stats are overwritten with this pass's rehash time and the installed file count,
        // replacing values from any online pass before the fallback.
        var disk = SyncExecutor.Snapshot(_paths, installed.Manifest, ct);
        stats.RehashMs = disk.RehashMs;
        stats.Files = installed.Manifest.Files.Count;
        Rep("SYNC_VERSION", installed.Record.Version);
        // Passing the installed manifest as both new and previous, with no pending list, leaves
        // only disk differences for the planner to find.
        var plan = SyncPlanner.Plan(installed.Manifest, installed.Manifest, disk.Files, disk.Tools, pending: null);
        // Файлы пака, которые пришлось бы докачать, или недостающие инструменты — установка повреждена.
        bool mismatched = plan.Downloads.Any(f => f.File.Mode == PackFileMode.Pack)
            || plan.Tools.Any(t => t.Download);
        // Only pack-mode downloads and missing tools count as damage; other files the plan would
        // fetch do not block playing the installed version.
        stats.ToolsOk = plan.Tools.Count(t => !t.Download);
        stats.PersonalKept = plan.Count(SyncReason.PersonalKept);
        // A damaged install still reports its version, but with the outcome of having no playable
        // install and the damaged-files text.
        return Task.FromResult(mismatched
            ? new SyncResult(SyncOutcome.StoreDownNoInstall, installed.Record.Version, TextStoreDownBroken, stats)
            : new SyncResult(SyncOutcome.StoreDownPlayedInstalled, installed.Record.Version, TextPlayedInstalled, stats));
    }

    /// <summary>
    /// Counts come from both sources: New, Changed and Corrupt paths from the plan, downloads and
    /// deletions from the execution result.
    /// </summary>
    private static void Fill(SyncStats stats, SyncPlan plan, ExecResult r)
    {
        stats.ObjectsDownloaded = r.ObjectsDownloaded;
        stats.ToolsDownloaded = r.ToolsDownloaded;
        // After a successful execution every planned tool counts as ok, not just those already
        // present.
        stats.ToolsOk = plan.Tools.Count;
        // Personal files kept in place include those the plan would otherwise have removed.
        stats.PersonalKept = plan.Count(SyncReason.PersonalKept) + plan.RemovedPersonalKept;
        stats.New.AddRange(plan.Files.Where(f => f.Reason == SyncReason.New).Select(f => f.File.Path));
        stats.Changed.AddRange(plan.Files.Where(f => f.Reason == SyncReason.Changed).Select(f => f.File.Path));
        stats.Corrupt.AddRange(plan.Files.Where(f => f.Reason == SyncReason.Corrupt).Select(f => f.File.Path));
        stats.Deleted.AddRange(r.Deleted);
    }

    /// <summary>
    /// Записывает итоги прогона в отчёт и журнал; отмечает, обновлялась ли сессия.
    /// </summary>
    private SyncResult Finish(SyncResult r)
    {
        // The record is copied with the flag set, so every outcome, including refusals, tells
        // whether the session changed.
        r = r with { TokenRefreshed = _tokenRefreshed };
        var s = r.Stats;
        var inv = CultureInfo.InvariantCulture;
        // Download counts and list hashes are written only for a successful run.
        if (r.Outcome == SyncOutcome.Ok)
        {
            Rep("SYNC_FILES", s.Files.ToString(inv));
            Rep("SYNC_OBJECTS_DOWNLOADED", s.ObjectsDownloaded.ToString(inv));
            Rep("SYNC_DOWNLOADED_NEW", s.New.Count.ToString(inv));
            Rep("SYNC_DOWNLOADED_CHANGED", s.Changed.Count.ToString(inv));
            Rep("SYNC_DOWNLOADED_CORRUPT", s.Corrupt.Count.ToString(inv));
            Rep("SYNC_DELETED", s.Deleted.Count.ToString(inv));
            Rep("SYNC_TOOLS_DOWNLOADED", s.ToolsDownloaded.ToString(inv));
            Rep("SYNC_NEW_LIST_SHA256", ListSha256(s.New));
            Rep("SYNC_CHANGED_LIST_SHA256", ListSha256(s.Changed));
            Rep("SYNC_CORRUPT_LIST_SHA256", ListSha256(s.Corrupt));
            Rep("SYNC_DELETED_LIST_SHA256", ListSha256(s.Deleted));
        }
        // Plan counters are written only when a rehash actually ran; for example, a refusal before
        // any snapshot leaves RehashMs unmeasured and skips them.
        if ((r.Outcome == SyncOutcome.Ok
            || r.Outcome == SyncOutcome.StoreDownPlayedInstalled
            || r.Outcome == SyncOutcome.StoreDownNoInstall)
            && s.RehashMs >= 0)
        {
            // Счётчики плана готовы только после пересчёта файлов.
            Rep("SYNC_PERSONAL_KEPT", s.PersonalKept.ToString(inv));
            Rep("SYNC_TOOLS_OK", s.ToolsOk.ToString(inv));
        }
        if (s.RehashMs >= 0)
        {
            Rep("SYNC_REHASH_MS", s.RehashMs.ToString(inv));
        }
        // SYNC_RESULT is written on every call, so it always reflects the final outcome.
        Rep("SYNC_RESULT", r.ReportValue);
        _log.Info("синхронизация: " + r.ReportValue + (r.Version is null ? string.Empty : " " + r.Version));
        return r;
    }

    /// <summary>
    /// sha256 списка путей: UTF-8 байты, отсортированные побайтно, через '\n'.
    /// </summary>
    public static string ListSha256(IEnumerable<string> paths)
    {
        // Duplicates are kept, and an empty list hashes empty input.
        var bytes = paths.Select(p => Encoding.UTF8.GetBytes(p)).ToList();
        // The comparison is byte-wise over UTF-8, independent of culture; for example, ["b", "a"]
        // becomes "a\nb".
        bytes.Sort((a, b) => a.AsSpan().SequenceCompareTo(b));
        var buf = new List<byte>();
        // The separator goes only between entries, so there is no trailing newline.
        for (int i = 0; i < bytes.Count; i++)
        {
            if (i > 0)
            {
                buf.Add((byte)'\n');
            }
            buf.AddRange(bytes[i]);
        }
        // The result is lowercase hex, so list hashes match only when path sets and sort order are
        // exactly equal.
        return Convert.ToHexStringLower(SHA256.HashData(buf.ToArray()));
    }

    /// <summary>
    /// Lowercase hex, matching the format expected from the pointer and the pin.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    /// <summary>
    /// Человекочитаемый журнал прогона в logs/: новые, изменённые, битые и удалённые файлы.
    /// Отказ диска при записи только журналируется.
    /// </summary>
    private void WriteHumanLog(string version, SyncStats s)
    {
        // One file per version, overwritten when the same version is synced again; only disk and
        // access errors are swallowed.
        try
        {
            var sb = new StringBuilder();
            // Each section is sorted ordinally, so the file does not depend on plan order.
            void Section(string tag, IEnumerable<string> list)
            {
                foreach (var p in list.OrderBy(x => x, StringComparer.Ordinal))
                {
                    sb.Append(tag).Append(' ').Append(p).Append('\n');
                }
            }
            // The header uses local time with its UTC offset, formatted with invariant culture.
            sb.Append("# синхронизация ").Append(version).Append(' ')
              .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append('\n');
            Section("NEW", s.New);
            Section("CHANGED", s.Changed);
            Section("CORRUPT", s.Corrupt);
            Section("DELETED", s.Deleted);
            Directory.CreateDirectory(_paths.Logs);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(_paths.Logs, "sync-" + version + ".txt"), sb.ToString(),
                new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn("журнал синхронизации не записан: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A key the report rejects is logged instead of thrown, so reporting never aborts a sync.
    /// </summary>
    private void Rep(string key, string value)
    {
        try
        {
            _report.Set(key, value);
        }
        catch (ArgumentException ex)
        {
            _log.Error("отчёт last-run отказал ключу " + key, ex);
        }
    }

    /// <summary>
    /// Per-run state for token refresh: the current token and whether the single refresh has been
    /// used.
    /// </summary>
    private sealed class RunContext
    {
        public Func<CancellationToken, Task<string?>>? refreshToken;
        public CancellationToken ct;
        public SyncService service = null!;
        public string token = null!;
        public bool refreshed;

        /// <summary>
        /// Returns NewToken, SameToken or Failed; callers retry only on NewToken.
        /// </summary>
        internal async Task<SyncService.Refresh> RefreshTokenAsync()
        {
            // A second call in the same run, or a missing provider, fails immediately without
            // asking for a token.
            if (this.refreshed || this.refreshToken == null)
            {
                return SyncService.Refresh.Failed;
            }
            // Marked before awaiting, so a refresh that throws or returns nothing still uses up
            // the run's only attempt.
            this.refreshed = true;
            string? newToken;
            try
            {
                // Cancellation passes through; any other exception is logged and treated as no
                // token.
                newToken = await this.refreshToken(this.ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this.service._log.Error("обновление сессии для склада упало", ex);
                newToken = null;
            }
            if (string.IsNullOrEmpty(newToken))
            {
                return SyncService.Refresh.Failed;
            }
            // An unchanged token means the login server still accepts what the store rejected, so
            // the run ends with DoorRejected instead of asking for a new login.
            if (string.Equals(newToken, this.token, StringComparison.Ordinal))
            {
                this.service._log.Warn("дверь склада: 401, а сервер входа считает токен годным — виноват склад, не вход");
                return SyncService.Refresh.SameToken;
            }
            // The new token replaces the old one for the rest of the run and marks the result as
            // refreshed.
            this.token = newToken;
            this.service._tokenRefreshed = true;
            return SyncService.Refresh.NewToken;
        }
    }

    /// <summary>
    /// The three results of a refresh attempt, which the manifest and object loops map to retry,
    /// DoorRejected or Relogin.
    /// </summary>
    private enum Refresh
    {
        NewToken,
        SameToken,
        Failed,
    }
}
