using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melrotec.Core.Errors;
using Melrotec.Core.Log;

namespace Melrotec.Core.Logs;

/// <summary>
/// Сквозная посылка логов: собрать архив → POST с текущим входом (ОДИН повтор
/// со свежим входом при <c>UNAUTHORIZED</c>) → исход. И КАЖДЫЙ исход — в отчёт
/// <c>LOGS_RESULT=</c>/<c>LOGS_CODE=</c>: молчаливую «отправку» в отчёте
/// невозможно отличить от «не дошло».
/// </summary>
public static class LogSender
{
    /// <summary>Строка при <c>Ok</c> — код посылки для пересылки.</summary>
    public static string TextDone(string code) =>
        "Скопировал — напиши Павлу: «вылет, код " + code + "»";

    /// <summary>
    /// <paramref name="refreshToken"/> даёт свежий вход для одного повтора после
    /// отказа во входе; <c>null</c> от него — нужен повторный вход.
    /// </summary>
    public static async Task<LogSendResult> SendAsync(
        LogBundleInput input,
        LogUploadClient client,
        Func<CancellationToken, Task<string?>>? refreshToken,
        RunReport? report = null,
        LauncherLog? log = null,
        LogBundleLimits? limits = null,
        Encoding? ansi = null,
        CancellationToken ct = default)
    {
        var l = log ?? LauncherLog.None;
        var result = await SendCoreAsync(input, client, refreshToken, l, limits, ansi, ct).ConfigureAwait(false);
        // The report is written after the whole send, including early exits, so every outcome
        // reaches LOGS_RESULT.
        Report(report, l, result);
        return result;
    }

    private static async Task<LogSendResult> SendCoreAsync(
        LogBundleInput input,
        LogUploadClient client,
        Func<CancellationToken, Task<string?>>? refreshToken,
        LauncherLog log,
        LogBundleLimits? limits,
        Encoding? ansi,
        CancellationToken ct)
    {
        var token = input.CurrentToken;
        // Without a token nothing is built or sent; the counters stay at zero.
        if (string.IsNullOrEmpty(token))
            return new LogSendResult(LogsResult.Relogin, null, LauncherErrors.TextRelogin);

        // Building the archive runs off the calling thread; the token only cancels a start that
        // has not happened yet, not a Build already running.
        var bundle = await Task.Run(() => LogBundle.Build(input, limits, ansi), ct).ConfigureAwait(false);
        // No upload takes place unless the bundle built cleanly; only the dropped count is
        // reported.
        if (bundle.Status != LogBundleStatus.Ok || bundle.Zip is null)
        {
            log.Warn("посылка логов: собрать безопасно не вышло — отправка отменена");
            return new LogSendResult(LogsResult.Unsafe, null, "Не получилось безопасно собрать логи — напиши Павлу",
                Dropped: bundle.Dropped.Count);
        }
        // Counters are taken once, so both attempts report the same archive figures.
        var files = bundle.Files.Count;
        var dropped = bundle.Dropped.Count;
        var bytes = bundle.Bytes;

        // The same zip bytes are reused for the retry; nothing is rebuilt.
        var reply = await client.PostAsync(bundle.Zip, token, ct).ConfigureAwait(false);
        if (reply.Status == LogUploadStatus.Unauthorized)
        {
            // Ровно один повтор со свежим входом.
            var fresh = refreshToken is null ? null : await refreshToken(ct).ConfigureAwait(false);
            if (fresh is null)
                return new LogSendResult(LogsResult.Relogin, null, LauncherErrors.TextRelogin, files, dropped, bytes);
            // Ordinal comparison, because tokens are opaque strings.
            if (string.Equals(fresh, token, StringComparison.Ordinal))
            {
                // Сервер входа вернул тот же вход, который приёмник отверг: это отказ,
                // НЕ Relogin — повторный вход вернул бы ровно тот же вход и снова отказ.
                log.Warn("приёмник логов отказал входу, который сервер входа считает годным — без экрана входа");
                return new LogSendResult(LogsResult.Refused, null, "Не получилось отправить логи — напиши Павлу",
                    files, dropped, bytes);
            }
            // The result of the second attempt is final; a second Unauthorized maps to Relogin in
            // the switch below.
            reply = await client.PostAsync(bundle.Zip, fresh, ct).ConfigureAwait(false);
        }

        return reply.Status switch
        {
            LogUploadStatus.Ok => new LogSendResult(LogsResult.Ok, reply.Code,
                TextDone(reply.Code!), files, dropped, bytes),
            LogUploadStatus.Unauthorized => new LogSendResult(LogsResult.Relogin, null, LauncherErrors.TextRelogin,
                files, dropped, bytes),
            LogUploadStatus.TooBig => new LogSendResult(LogsResult.TooBig, null, "Не получилось отправить логи — напиши Павлу",
                files, dropped, bytes),
            LogUploadStatus.RateLimited => new LogSendResult(LogsResult.RateLimited, null,
                LauncherErrors.LogsRateLimitedText(reply.RetryAfterSeconds), files, dropped, bytes),
            LogUploadStatus.Down => new LogSendResult(LogsResult.Down, null, LauncherErrors.TextLogsServerDown,
                files, dropped, bytes),
            _ => new LogSendResult(LogsResult.Refused, null, "Не получилось отправить логи — напиши Павлу",
                files, dropped, bytes),
        };
    }

    /// <summary>
    /// Каждый исход — видимая строка лога плюс ключи LOGS_* в отчёте. Никаких
    /// сведений о содержимом посылки: только код исхода и счётчики.
    /// </summary>
    public static void Report(RunReport? report, LauncherLog log, LogSendResult r)
    {
        log.Info("посылка логов: LOGS_RESULT=" + r.ReportValue
                 + (r.Code is null ? string.Empty : " LOGS_CODE=" + r.Code));
        if (report is null)
            return;
        try
        {
            report.Set("LOGS_RESULT", r.ReportValue);
            // LOGS_CODE is removed when there is no code, so a code left over from an earlier run
            // never sits beside a newer failed result.
            if (r.Code is not null)
                report.Set("LOGS_CODE", r.Code);
            else
                report.Remove("LOGS_CODE");
            report.Set("LOGS_FILES", r.Files.ToString(CultureInfo.InvariantCulture));
            report.Set("LOGS_DROPPED", r.Dropped.ToString(CultureInfo.InvariantCulture));
            report.Set("LOGS_BYTES", r.Bytes.ToString(CultureInfo.InvariantCulture));
        }
        catch (ArgumentException ex)
        {
            // Ключи — собственные константы без управляющих символов: отказ значит
            // ошибку ЛАУНЧЕРА — видимая строка лога, отчёт цел.
            log.Error("отчёт last-run отказал ключу LOGS_*", ex);
        }
    }
}
