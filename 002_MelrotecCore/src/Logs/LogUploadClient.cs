using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melrotec.Core.Log;

namespace Melrotec.Core.Logs;

/// <summary>
/// Отправка посылки логов на приёмник: POST application/zip + Bearer = текущий вход.
/// Сеть, статус и формат ответа разграничены, и ЛЮБОЙ исход виден в логе.
/// Заголовки: User-Agent = версия лаунчера, <c>X-Melrotec-Launcher</c> — то же
/// значение, пустой Accept-Encoding и явно заданные ContentType/длина тела.
/// </summary>
public sealed partial class LogUploadClient
{
    /// <summary>Адрес приёмника — вшитая константа контракта.</summary>
    public const string Endpoint = "https://logs.example/launcher/logs";

    /// <summary>Общий таймаут одной отправки.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Потолок читаемого тела ответа: реплика — один JSON-объект с кодом.</summary>
    private const int MaxReplyBytes = 4096;

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly LauncherLog _log;

    /// <summary>Клиент поверх внешнего <see cref="HttpClient"/> (фасад даёт один общий).</summary>
    public LogUploadClient(HttpClient http, LauncherLog? log = null)
        : this(http, new Uri(Endpoint), log)
    {
    }

    /// <summary>
    /// Приёмник на локальной петле для тестов и живой прогонки:
    /// <c>http://127.0.0.1:&lt;port&gt;/launcher/logs</c>.
    /// </summary>
    public static LogUploadClient ForLoopback(HttpClient http, int port, LauncherLog? log = null)
    {
        if (port <= 0 || port >= 65536)
            throw new ArgumentOutOfRangeException(nameof(port));
        // Port 0 and ports from 65536 up are rejected above, so the URI always has a valid port.
        var uri = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/launcher/logs");
        return new LogUploadClient(http, uri, log);
    }

    private LogUploadClient(HttpClient http, Uri endpoint, LauncherLog? log = null)
    {
        _http = http;
        _endpoint = endpoint;
        _log = log ?? LauncherLog.None;
    }

    /// <summary>Формат кода посылки <c>JN-XXXX</c>.</summary>
    [GeneratedRegex("^JN-[2-9A-HJ-NP-Z]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex CodeRegex();

    public static bool IsCode(string? code) => code is not null && CodeRegex().IsMatch(code);

    /// <summary>
    /// Один <see cref="HttpClient"/> на процесс: без собственного таймаута (его задаёт
    /// <see cref="RequestTimeout"/> на запрос), без авто-редиректов и распаковки;
    /// User-Agent — версия лаунчера.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = false,
        });
        // The handler sets no overall deadline; PostAsync enforces RequestTimeout per call through
        // a linked token, so a default 100-second client timeout would only race with it.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("Melrotec-Launcher", LauncherInfo.Version));
        return client;
    }

    /// <summary>
    /// POST архива на приёмник — бросить можно ТОЛЬКО <see cref="OperationCanceledException"/>
    /// от отмены вызывающим; сетевой сбой и таймаут — статус <see cref="LogUploadStatus.Down"/>,
    /// каждый раз с видимой строкой лога. 201 с годным кодом — Ok, 401 — Unauthorized,
    /// 413 — TooBig, 429 — RateLimited, 5xx — Down, прочее — Refused.
    /// </summary>
    public async Task<LogUploadReply> PostAsync(
        byte[] zip, string token, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires for the caller's token and for the 60-second limit alike; the
        // catch below tells them apart by checking only the caller's token.
        cts.CancelAfter(RequestTimeout);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            // Bearer ВСЕГДА только в этой сборке — ни строки лога, ни отчёта.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-Melrotec-Launcher", LauncherInfo.Version);
            req.Headers.AcceptEncoding.Clear();
            req.Content = new ByteArrayContent(zip);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            req.Content.Headers.ContentLength = zip.Length;

            // Headers-only completion keeps the body unread until ReadLimitedAsync, so an
            // oversized reply is never buffered in full.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            _log.Info("приёмник логов: " + code.ToString(CultureInfo.InvariantCulture)
                      + ", посылка " + zip.Length.ToString(CultureInfo.InvariantCulture) + " байт");
            switch (code)
            {
                // A 201 whose body is missing, too large or not a valid code becomes Refused, so
                // Ok always carries a code that passes IsCode.
                case 201:
                    var body = await ReadLimitedAsync(resp, cts.Token).ConfigureAwait(false);
                    var recorded = ParseCode(body);
                    return recorded is null
                        ? new LogUploadReply(LogUploadStatus.Refused, null)
                        : new LogUploadReply(LogUploadStatus.Ok, recorded);
                case 401:
                    return new LogUploadReply(LogUploadStatus.Unauthorized, null);
                case 413:
                    return new LogUploadReply(LogUploadStatus.TooBig, null);
                case 429:
                    return new LogUploadReply(LogUploadStatus.RateLimited, null, RetryAfterSeconds(resp));
                // Any status from 500 up, including values above 599, counts as Down.
                case >= 500:
                    return new LogUploadReply(LogUploadStatus.Down, null);
                default:
                    return new LogUploadReply(LogUploadStatus.Refused, null);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            _log.Warn("приёмник логов: сеть " + ex.GetType().Name);
            return new LogUploadReply(LogUploadStatus.Down, null);
        }
    }

    /// <summary>
    /// Ожидание из <c>Retry-After</c> в секундах. Дата из заголовка переводится в
    /// секунды; прошедшая дата — ноль; без ожидания вовсе — <c>null</c>. Значение
    /// зажато сверху 3 456 000 секундами.
    /// </summary>
    public static int? RetryAfterSeconds(HttpResponseMessage resp)
    {
        var retry = resp.Headers.RetryAfter;
        // Delta wins over Date; a date in the past gives a negative span, which the clamp turns
        // into zero.
        var wait = retry?.Delta
                   ?? (retry?.Date is { } at ? (TimeSpan?)(at - DateTimeOffset.UtcNow) : null);
        if (wait is null)
            return null;
        // Rounding up means a wait of 0.2 seconds becomes 1, so the caller never retries early;
        // the upper bound keeps the cast to int in range.
        return (int)Math.Clamp(Math.Ceiling(wait.Value.TotalSeconds), 0, 3_456_000d);
    }

    /// <summary>
    /// Строгий разбор реплики: <c>{schema:1, code:"JN-XXXX"}</c>; схема ИЛИ
    /// код провалили проверку — <c>null</c>. Дополнительные поля игнорируются.
    /// </summary>
    public static string? ParseCode(byte[] body)
    {
        // ReadLimitedAsync returns null for an oversized reply, and that case lands here.
        if (body is null)
            return null;
        try
        {
            // The expected reply is flat, so a depth limit of 4 rejects deeply nested input early.
            using var doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || schema.GetInt32() != 1
                || !root.TryGetProperty("code", out var codeElem)
                || codeElem.ValueKind != JsonValueKind.String)
                return null;
            var code = codeElem.GetString();
            return IsCode(code) ? code : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Чтение тела с потолком (объявленная длина/фактический поток): реплике не
    /// даётся неограниченная память.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // A declared length over the limit is refused before any read; the loop still checks the
        // actual bytes, because the header may be absent or wrong.
        if (resp.Content.Headers.ContentLength is { } length && length > MaxReplyBytes)
            return null;
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[1024];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // Stops as soon as the total would pass 4096, so at most 4096 bytes plus one buffer
            // are ever held.
            if (ms.Length + n > MaxReplyBytes)
                return null;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }
}
