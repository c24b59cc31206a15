/*
 * Runs the launcher's self-update: it looks for a newer version on the feed, downloads it within
 * time limits, records the attempt and hands off to the updater to apply and restart. The
 * attempt's memory is selfupdate.txt in the state directory, written as key=value lines (from, to,
 * result, fail count, time). From that record the next start can tell whether an apply took, count
 * failures of the same from→to pair and defer a target after repeated failures. RunAsync checks in
 * a fixed order, and every return but the Applying hand-off goes through Done to set SELFUPDATE in
 * the run report.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Melrotec.Core.Log;

namespace Melrotec.Core.Updates;

public readonly record struct SelfUpdateProgress(string Text, int Percent);

public sealed partial class SelfUpdateFlow
{
    public const string TextUpdating = "Обновляю лаунчер…";

    public const string FileName = "selfupdate.txt";

    /// <summary>
    /// A failed from→to pair must reach this count before a later start defers that target for
    /// DeferFor.
    /// </summary>
    public const int FailsBeforeDefer = 2;

    public static readonly TimeSpan CheckBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The download is abandoned when no progress report has arrived for this long.
    /// </summary>
    public static readonly TimeSpan StallBudget = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Caps the whole download, whether or not progress is being reported.
    /// </summary>
    public static readonly TimeSpan DownloadBudget = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan DeferFor = TimeSpan.FromHours(24);

    /// <summary>
    /// Only these results are accepted when the state file is read; any other value makes the
    /// record malformed.
    /// </summary>
    public static readonly IReadOnlyList<string> FileResults = ["APPLYING", "FAILED", "APPLY_FAILED", "APPLIED"];

    private readonly ISelfUpdate _updater;
    private readonly SelfUpdateFeedKind _feed;
    private readonly string _current;
    private readonly Func<bool> _gameRunning;
    private readonly LauncherLog _log;
    private readonly RunReport _report;
    private readonly string? _stateDir;
    private readonly TimeSpan _checkBudget;
    private readonly TimeSpan _stallBudget;
    private readonly TimeSpan _downloadBudget;
    /// <summary>
    /// Gives the time written as SELFUPDATE_AT and used for the deferral age.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Anchored and numeric only: "1.2.3" matches, while "1.2", "v1.2.3" and "1.2.3-beta" do not.
    /// At most six digits per part keeps int.Parse in range.
    /// </summary>
    [GeneratedRegex(@"^([0-9]{1,6})\.([0-9]{1,6})\.([0-9]{1,6})$", RegexOptions.CultureInvariant)]
    private static partial Regex SemverRegex();

    public SelfUpdateFlow(
        ISelfUpdate updater,
        SelfUpdateFeedKind feed,
        string currentVersion,
        Func<bool> gameRunning,
        LauncherLog log,
        RunReport report,
        string? stateDir,
        TimeSpan? checkBudget = null,
        TimeSpan? stallBudget = null,
        TimeSpan? downloadBudget = null,
        Func<DateTimeOffset>? clock = null)
    {
        _updater = updater;
        _feed = feed;
        _current = currentVersion;
        _gameRunning = gameRunning;
        _log = log;
        _report = report;
        _stateDir = stateDir;
        _checkBudget = checkBudget ?? CheckBudget;
        _stallBudget = stallBudget ?? StallBudget;
        _downloadBudget = downloadBudget ?? DownloadBudget;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Any value not listed, including SkippedGame, falls to SKIPPED_GAME.
    /// </summary>
    public static string ReportValue(SelfUpdateResult r) => r switch
    {
        SelfUpdateResult.NotInstalled => "NOT_INSTALLED",
        SelfUpdateResult.None => "NONE",
        SelfUpdateResult.Applying => "APPLYING",
        SelfUpdateResult.Failed => "FAILED",
        SelfUpdateResult.Timeout => "TIMEOUT",
        SelfUpdateResult.Deferred => "DEFERRED",
        SelfUpdateResult.NoFeed => "NO_FEED",
        _ => "SKIPPED_GAME",
    };

    /// <summary>
    /// Every kind other than Local reports as WEB.
    /// </summary>
    public static string FeedValue(SelfUpdateFeedKind k) => k == SelfUpdateFeedKind.Local ? "LOCAL" : "WEB";

    /// <summary>
    /// Compares major, minor and patch as numbers, and the first part that differs decides. For
    /// example, "1.10.0" against "1.9.5" gives 10 &gt; 9, so true. Null, malformed or equal
    /// versions give false.
    /// </summary>
    public static bool IsNewer(string? offered, string? current)
    {
        if (offered is null || current is null) return false;
        var o = SemverRegex().Match(offered);
        var c = SemverRegex().Match(current);
        if (!o.Success || !c.Success) return false;
        for (var i = 1; i <= 3; i++)
        {
            var a = int.Parse(o.Groups[i].Value, CultureInfo.InvariantCulture);
            var b = int.Parse(c.Groups[i].Value, CultureInfo.InvariantCulture);
            if (a != b) return a > b;
        }

        return false;
    }

    public async Task<SelfUpdateResult> RunAsync(IProgress<SelfUpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Set before any exit, so the feed is in the report even when the check stops early.
        Report("SELFUPDATE_FEED", FeedValue(_feed));

        bool installed;
        try
        {
            installed = _updater.IsInstalled;
        }
        catch (Exception e)
        {
            _log.Warn($"самообновление: не узнать, установлен ли лаунчер ({e.GetType().Name}) — проверка пропущена");
            // A failure to read the install state is treated as not installed.
            installed = false;
        }

        if (!installed)
        {
            _log.Info("самообновление: запуск не из установки — проверка ленты пропущена");
            return Done(SelfUpdateResult.NotInstalled);
        }

        bool running;
        try
        {
            running = _gameRunning();
        }
        catch (Exception)
        {
            // A failing game check counts as the game running, so the update is skipped.
            running = true;
        }

        if (running)
        {
            _log.Info("самообновление: игра ещё запущена — обновление не трогаю");
            return Done(SelfUpdateResult.SkippedGame);
        }

        // Unknown means there is no state directory or the file could not be read. Without that
        // record, the next start could not detect a failed apply, so this start ends without
        // writing anything.
        var prev = ReadMemory(out var memoryUnknown);
        if (memoryUnknown)
        {
            _log.Warn(
                "самообновление: память попытки (selfupdate.txt) недоступна — этот старт без обновления, играем на " +
                _current);
            return Done(SelfUpdateResult.Failed);
        }

        // APPLYING means the previous start handed off to ApplyAndRestart; which version is
        // running now shows whether that apply took.
        if (prev is { Result: "APPLYING" })
        {
            // The apply did not take. For example, with From 1.2.0, To 1.3.0 and Fails 1, while
            // running 1.2.0, the package is discarded and APPLY_FAILED is written with 2.
            if (prev.From == _current)
            {
                var fails = prev.Fails + 1;
                _log.Warn(
                    $"самообновление: прошлое применение {prev.To} не встало — этот старт без обновления (провалов подряд {fails})");
                Discard(prev.To);
                WriteFile(prev.From!, prev.To!, "APPLY_FAILED", fails);
                return Done(SelfUpdateResult.Failed);
            }

            // The apply took. Updating prev as well keeps the checks below from treating it as a
            // pending or failed attempt. If the running version matches neither From nor To, the
            // APPLYING record is left as it is.
            if (prev.To == _current)
            {
                _log.Info($"самообновление: {prev.From} → {prev.To} встало");
                WriteFile(prev.From!, prev.To!, "APPLIED", 0);
                prev = prev with { Result = "APPLIED", Fails = 0 };
            }
        }

        PreviousAttempt? deferredAttempt = null;
        // Deferral needs a failed result from this same version, at least FailsBeforeDefer
        // failures, and an age from 0 up to under 86400 seconds. For example, with At = 1000 and
        // now = 4600, the age is 3600, so the target is deferred. A missing At parses as 0, and a
        // negative age (timestamp in the future) disables deferral.
        if (prev is { Result: "FAILED" or "APPLY_FAILED" } p &&
            p.From == _current &&
            p.Fails >= FailsBeforeDefer
            && _clock().ToUnixTimeSeconds() - p.At is >= 0 and var age && age < DeferFor.TotalSeconds)
            deferredAttempt = p;

        string? target;
        // The linked source lets the check be cancelled on timeout without cancelling the caller's
        // token.
        using (var checkCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            Task<string?> check;
            try
            {
                // A synchronous throw from CheckAsync happens before any task exists, so it is
                // caught here.
                check = _updater.CheckAsync(checkCts.Token);
            }
            catch (Exception e)
            {
                _log.Warn($"самообновление: лента не прочиталась ({e.GetType().Name}) — играем на {_current}");
                return Done(SelfUpdateResult.Failed);
            }

            // The delay uses the caller's token, so caller cancellation ends the wait and the next
            // line throws.
            var first = await Task.WhenAny(check, Task.Delay(_checkBudget, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (first != check)
            {
                // The abandoned check is cancelled and observed so that its later fault is not
                // left unobserved.
                checkCts.Cancel();
                Observe(check);
                _log.Warn($"самообновление: лента не ответила за {(int)_checkBudget.TotalSeconds} с — играем на {_current}");
                return Done(SelfUpdateResult.Timeout);
            }

            try
            {
                target = await check.ConfigureAwait(false);
            }
            catch (SelfUpdateFeedMissingException)
            {
                _log.Info($"самообновление: ленты по адресу ещё нет (выкладка — сборкой друзей) — играем на {_current}");
                return Done(SelfUpdateResult.NoFeed);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log.Warn($"самообновление: лента не прочиталась ({e.GetType().Name}) — играем на {_current}");
                return Done(SelfUpdateResult.Failed);
            }
        }

        // A null target means the feed offers nothing newer.
        if (target is null)
        {
            _log.Info($"самообновление: новее {_current} в ленте нет");
            return Done(SelfUpdateResult.None);
        }

        // Guards against a feed that names an equal, older or malformed version.
        if (!IsNewer(target, _current))
        {
            _log.Warn("самообновление: лента предлагает не новее своей версии — пропуск");
            return Done(SelfUpdateResult.None);
        }

        // Only the exact target that failed is deferred; a different newer version is tried at
        // once.
        if (deferredAttempt is not null && target == deferredAttempt.To)
        {
            _log.Info(
                $"самообновление: {target} уже проваливалось {deferredAttempt.Fails} раза подряд — отложено до суток от последнего, играем на {_current}");
            return Done(SelfUpdateResult.Deferred);
        }

        // The count carries on only for the same from→to pair after a failure. For example, FAILED
        // 1.2.0→1.3.0 with 1 and target 1.3.0 gives 1. Another download failure then writes 2, and
        // the next start within 24 hours defers it.
        var failsSoFar = prev is { Result: "FAILED" or "APPLY_FAILED" } &&
                         prev.From == _current && prev.To == target
            ? prev.Fails
            : 0;

        _log.Info($"самообновление: нашлась {target} (своя {_current}) — качаю полный пакет");
        progress?.Report(new SelfUpdateProgress(TextUpdating, 0));
        try
        {
            await DownloadWatchedAsync(progress, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            _log.Warn(
                $"самообновление: пакет {target} не скачался или не сошёлся с лентой ({e.GetType().Name}) — играем на {_current}");
            WriteFile(_current, target, "FAILED", failsSoFar + 1);
            return Done(SelfUpdateResult.Failed);
        }

        progress?.Report(new SelfUpdateProgress(TextUpdating, 100));

        // The APPLYING record is written and read back before applying, because the next start
        // depends on it to detect a failed apply. If the record is not confirmed, the package is
        // discarded and nothing is applied. The fail count stays as it was.
        var written = WriteFile(_current, target, "APPLYING", failsSoFar);
        var backUnknown = false;
        var back = written ? ReadMemory(out backUnknown) : null;
        if (!written || backUnknown || back is not { Result: "APPLYING" } || back.From != _current ||
            back.To != target)
        {
            _log.Warn($"самообновление: память попытки не записалась — применять {target} не буду, играем на {_current}");
            Discard(target);
            return Done(SelfUpdateResult.Failed);
        }

        // Set directly rather than through Done, because the Applying return below bypasses Done.
        Report("SELFUPDATE", ReportValue(SelfUpdateResult.Applying));
        _log.Info($"самообновление: пакет {target} сверен — применяю и перезапускаю лаунчер без аргументов");
        try
        {
            _updater.ApplyAndRestart();
        }
        catch (Exception e)
        {
            _log.Warn($"самообновление: применить {target} не вышло ({e.GetType().Name}) — играем на {_current}");
            Discard(target);
            // The apply is recorded as a failure, so repeated errors count toward deferral.
            WriteFile(_current, target, "FAILED", failsSoFar + 1);
            return Done(SelfUpdateResult.Failed);
        }

        // Reached only if ApplyAndRestart returns normally; the APPLYING record stays for the next
        // start to settle.
        return SelfUpdateResult.Applying;
    }

    /// <summary>
    /// Polls the download at a quarter of the smaller budget, clamped to 10–1000 ms. For example,
    /// 90 s and 5 min give 90000/4 = 22500 ms, clamped to 1000 ms. The stall clock starts when the
    /// watch is created, so a download that never reports still times out.
    /// </summary>
    private async Task DownloadWatchedAsync(IProgress<SelfUpdateProgress>? progress,
        CancellationToken ct)
    {
        using var dlCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var watch = new StallWatch(progress);
        var dl = _updater.DownloadAsync(watch, dlCts.Token);
        var poll = TimeSpan.FromMilliseconds(Math.Clamp(
            Math.Min(_stallBudget.TotalMilliseconds, _downloadBudget.TotalMilliseconds) / 4, 10, 1_000));
        var started = Environment.TickCount64;
        while (!dl.IsCompleted)
        {
            await Task.WhenAny(dl, Task.Delay(poll, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // When the download has finished, the await below rethrows its fault, if any.
            if (dl.IsCompleted) break;
            var now = Environment.TickCount64;
            if (now - watch.LastTick > (long)_stallBudget.TotalMilliseconds ||
                now - started > (long)_downloadBudget.TotalMilliseconds)
            {
                // RunAsync catches the TimeoutException as a download failure unless the caller
                // has cancelled.
                dlCts.Cancel();
                Observe(dl);
                throw new TimeoutException("нет прогресса загрузки или вышел общий бюджет");
            }
        }

        await dl.ConfigureAwait(false);
    }

    /// <summary>
    /// Every outcome except Applying is recorded through this method.
    /// </summary>
    private SelfUpdateResult Done(SelfUpdateResult r)
    {
        Report("SELFUPDATE", ReportValue(r));
        return r;
    }

    /// <summary>
    /// A failure to remove the package is only logged, so the result does not change.
    /// </summary>
    private void Discard(string version)
    {
        try
        {
            _updater.DiscardDownloaded(version);
        }
        catch (Exception e)
        {
            _log.Warn($"самообновление: пакет {version} из кэша не убрался ({e.GetType().Name})");
        }
    }

    /// <summary>
    /// Both an unreadable file and a missing file return null here.
    /// </summary>
    public PreviousAttempt? ReadFile() => ReadMemory(out _);

    /// <summary>
    /// A missing state directory or an IO or access error sets unknown. A missing, oversized or
    /// malformed file gives null with unknown false, which counts as no previous attempt. Other
    /// exceptions propagate.
    /// </summary>
    private PreviousAttempt? ReadMemory(out bool unknown)
    {
        unknown = false;
        if (_stateDir is null)
        {
            unknown = true;
            return null;
        }
        var p = Path.Combine(_stateDir, FileName);
        try
        {
            var fi = new FileInfo(p);
            // A file over 4096 bytes is ignored and treated as absent.
            if (!fi.Exists || fi.Length > 4096) return null;
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(p))
            {
                var i = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped. A later duplicate key overwrites
                // an earlier one, and only the value is trimmed.
                if (i <= 0) continue;
                dict[line[..i]] = line[(i + 1)..].Trim();
            }

            if (!dict.TryGetValue("SELFUPDATE_FROM", out var from) || !SemverRegex().IsMatch(from) ||
                !dict.TryGetValue("SELFUPDATE_TO", out var to) || !SemverRegex().IsMatch(to) ||
                !dict.TryGetValue("SELFUPDATE_RESULT", out var result) || !FileResults.Contains(result, StringComparer.Ordinal))
            {
                _log.Warn("самообновление: selfupdate.txt не по форме — прошлой попытки как будто не было");
                return null;
            }

            // NumberStyles.None rejects signs and spaces, so "-1" or "1000" become 0.
            var fails = dict.TryGetValue("SELFUPDATE_FAILS", out var fs) &&
                        int.TryParse(fs, NumberStyles.None, CultureInfo.InvariantCulture, out var f) &&
                        f is >= 0 and <= 999
                ? f
                : 0;
            var at = dict.TryGetValue("SELFUPDATE_AT", out var a) &&
                     long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var t)
                ? t
                : 0L;
            return new PreviousAttempt(from, to, result, fails, at);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"самообновление: selfupdate.txt не читается ({ex.GetType().Name})");
            unknown = true;
            return null;
        }
    }

    /// <summary>
    /// Returns false without writing when there is no state directory or either version is
    /// malformed, which is the same check ReadMemory applies. The content goes to a .tmp file first
    /// and is then moved over the target.
    /// </summary>
    private bool WriteFile(string from, string target, string result, int fails)
    {
        if (_stateDir is null || !SemverRegex().IsMatch(target) || !SemverRegex().IsMatch(from)) return false;
        var p = Path.Combine(_stateDir, FileName);
        var tmp = p + ".tmp";
        try
        {
            Directory.CreateDirectory(_stateDir);
            var content = $"SELFUPDATE_FROM={from}\n" +
                          $"SELFUPDATE_TO={target}\n" +
                          $"SELFUPDATE_RESULT={result}\n" +
                          $"SELFUPDATE_FEED={FeedValue(_feed)}\n" +
                          $"SELFUPDATE_FAILS={Math.Clamp(fails, 0, 999).ToString(CultureInfo.InvariantCulture)}\n" +
                          $"SELFUPDATE_AT={_clock().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}\n";
            File.WriteAllText(tmp, content, new System.Text.UTF8Encoding(false));
            File.Move(tmp, p, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"самообновление: selfupdate.txt не записался ({ex.GetType().Name})");
            return false;
        }
    }

    /// <summary>
    /// Only an ArgumentException from the report is caught and logged.
    /// </summary>
    private void Report(string key, string value)
    {
        try
        {
            _report.Set(key, value);
        }
        catch (ArgumentException e)
        {
            _log.Error("отчёт last-run отказал ключу " + key, e);
        }
    }

    /// <summary>
    /// Reading Exception in a continuation marks an abandoned task's fault as observed; the
    /// continuation itself is discarded.
    /// </summary>
    private static void Observe(Task t) => _ = t.ContinueWith(x => x.Exception, TaskScheduler.Default);

    public sealed record PreviousAttempt(string? From, string? To, string? Result, int Fails, long At);

    /// <summary>
    /// Every report refreshes the stall clock, even one that repeats a percent. Only a change in
    /// the clamped percent is forwarded. Starting _percent at -1 means the first report, even 0, is
    /// always forwarded. Interlocked lets the poll loop read LastTick while reports are written.
    /// </summary>
    private sealed class StallWatch(IProgress<SelfUpdateProgress>? outer) : IProgress<int>
    {
        private long _last = Environment.TickCount64;
        private int _percent = -1;

        public long LastTick => Interlocked.Read(ref _last);

        public void Report(int value)
        {
            var v = Math.Clamp(value, 0, 100);
            Interlocked.Exchange(ref _last, Environment.TickCount64);
            if (v != Interlocked.Exchange(ref _percent, v))
                outer?.Report(new SelfUpdateProgress(TextUpdating, v));
        }
    }
}
