/*
 * Fetches a pointer document, per-version manifests and hash-named objects from a store over HTTP.
 * Small documents go through GetSmallAsync, which gives each attempt its own time budget, retries
 * 429 with waits, caps the body size and turns network errors and timeouts into code 0. Object
 * bodies are not read here: ObjectRequest builds the request and SendAsync returns once headers
 * arrive, so the caller streams the body. The two records at the end only carry data.
 */
using System.Net;
using System.Net.Http.Headers;
using Melrotec.Core.Contract;
using Melrotec.Core.Log;

namespace Melrotec.Core.Sync;

/// <summary>Ответ склада. Code — HTTP-код (0 — склад недостижим: сеть/ожидание/бюджет).
/// Body — тело при Code=200; Problem — диагностика для журнала.</summary>
public sealed record StoreReply(int Code, byte[]? Body, string? Problem = null)
{
    /// <summary>
    /// Code 200 alone is not enough, because a 200 reply can still carry a Problem such as an
    /// encoded or oversized body.
    /// </summary>
    public bool Ok => Code == 200 && Body is not null && Problem is null;

    /// <summary>
    /// Body is left out, so logging a reply does not dump its bytes.
    /// </summary>
    public override string ToString() => $"StoreReply {{ Code = {Code}, Problem = {Problem} }}";
}

/// <summary>Клиент склада: указатель, манифест и объекты; только 200 даёт тело,
/// 429 повторяется с учётом Retry-After.</summary>
public sealed class StoreClient
{
    public const string DefaultBase = "https://pack-store.example";

    /// <summary>Полный бюджет на один запрос — чтобы отдельное соединение не вешало сессию
    /// навсегда.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Index is the number of waits already made, so GetSmallAsync waits at most three times and
    /// sends at most four requests.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Caps a server-supplied Retry-After, so a single 429 cannot stall the session for long.
    /// </summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly string _base;
    private readonly LauncherLog _log;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public StoreClient(HttpClient http, string? baseUrl = null, LauncherLog? log = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        // Trailing slashes are trimmed because every path appended later begins with '/', which
        // keeps a base given as "host/" from producing "//".
        _base = (baseUrl ?? DefaultBase).TrimEnd('/');
        _log = log ?? LauncherLog.None;
        // The delay is injectable so retry waits can be replaced without real sleeping.
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    public static HttpClient CreateHttpClient()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 8,
        });
        // The overall timeout is disabled because GetSmallAsync applies its own per-attempt budget
        // through a linked token. Object downloads get no such limit from this client.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // Decompression stays off and redirects are not followed, so a 3xx status comes back as a
        // non-200 code rather than a body.
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Melrotec-Launcher", LauncherInfo.Version));
        return http;
    }

    public Uri PointerUri => new(_base + "/pack/current.json");

    public Uri ManifestUri(string version)
    {
        if (!VersionId.IsValid(version))
            throw new ArgumentException("номер версии не по контракту", nameof(version));
        return new Uri(_base + Pointer.ManifestPathFor(version));
    }

    public Uri ObjectUri(string sha256)
    {
        if (!VersionId.IsSha256(sha256))
            throw new ArgumentException("sha256 не по контракту", nameof(sha256));
        return new Uri(_base + Manifest.ObjectsPrefix + sha256);
    }

    public Task<StoreReply> GetPointerAsync(CancellationToken ct = default)
        => GetSmallAsync(PointerUri, null, Pointer.MaxBytes, "указатель", ct);

    public Task<StoreReply> GetManifestAsync(string version, string? token, CancellationToken ct = default)
        => GetSmallAsync(ManifestUri(version), token, Manifest.MaxBytes, "манифест", ct);

    /// <summary>Сборка запроса на объект (Content-Range проверит вызывающий).</summary>
    /// <param name="from">Смещение докачки; > 0 — Range: bytes={from}-</param>
    public HttpRequestMessage ObjectRequest(string sha256, string? token, long from)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, ObjectUri(sha256));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.AcceptEncoding.Clear();
        // Only a positive offset adds a Range header. Zero means a full download.
        if (from > 0) req.Headers.Range = new RangeHeaderValue(from, null);
        return req;
    }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        => _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

    /// <summary>Разбор Retry-After (секунды или HTTP-дата), ограниченный от 0 до MaxRetryAfter.</summary>
    public static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        // A delta in seconds wins over a date. A date is turned into the time left from now.
        TimeSpan? wait = ra?.Delta ?? (ra?.Date is { } d ? d - DateTimeOffset.UtcNow : null);
        if (wait is null) return null;
        // A date already in the past gives zero, meaning retry at once. A value of 120 s is cut to
        // 60 s.
        if (wait < TimeSpan.Zero) return TimeSpan.Zero;
        return wait > MaxRetryAfter ? MaxRetryAfter : wait;
    }

    /// <summary>
    /// Any coding other than identity counts, so "gzip" or "br" makes it true, while an empty
    /// header or only "identity" makes it false.
    /// </summary>
    public static bool IsEncoded(HttpResponseMessage resp) =>
        resp.Content.Headers.ContentEncoding.Any(e =>
            !e.Equals("identity", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The attempt is clamped into the table: 0 gives 2 s, 5 gives 8 s and -1 gives 2 s.
    /// </summary>
    public static TimeSpan BackoffFor(int attempt) =>
        Backoff[Math.Clamp(attempt, 0, Backoff.Length - 1)];

    private async Task<StoreReply> GetSmallAsync(Uri uri, string? token, int maxBytes, string what, CancellationToken ct)
    {
        for (var waits = 0; ; waits++)
        {
            // A fresh linked source on each pass gives every attempt its own 30 s budget, while a
            // cancel from the caller still reaches it.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            TimeSpan? retryAfter = null;
            StoreReply reply;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                // Clearing Accept-Encoding asks for identity. A server that compresses anyway is
                // rejected below by IsEncoded.
                req.Headers.AcceptEncoding.Clear();
                if (token is not null)
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                var code = (int)resp.StatusCode;
                if (code == 429)
                {
                    retryAfter = RetryAfterOf(resp);
                    reply = new StoreReply(429, null);
                }
                else if (code != 200)
                {
                    reply = new StoreReply(code, null);
                }
                else if (IsEncoded(resp))
                {
                    reply = new StoreReply(code, null, "Content-Encoding");
                }
                else
                {
                    var body = await ReadLimitedAsync(resp, maxBytes, cts.Token).ConfigureAwait(false);
                    reply = body is null
                        ? new StoreReply(code, null, "слишком большой ответ")
                        : new StoreReply(code, body);
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException
                                      || e is OperationCanceledException && !ct.IsCancellationRequested)
            {
                _log.Warn($"склад: {what} -> network {e.GetType().Name}");
                return new StoreReply(0, null);
            }

            var problem = reply.Problem is null ? string.Empty : " (" + reply.Problem + ")";
            _log.Info($"склад: {what} -> {reply.Code}{problem}");
            // If waits is 0, 1 or 2, a 429 leads to a wait and another try. At 3, the 429 reply is
            // returned.
            if (reply.Code != 429 || waits >= Backoff.Length) return reply;
            // Retry-After takes priority over the fixed backoff. The wait uses the caller's token,
            // not the per-attempt one.
            await _delay(retryAfter ?? Backoff[waits], ct).ConfigureAwait(false);
        }
    }

    private static async Task<byte[]?> ReadLimitedAsync(HttpResponseMessage resp, int max, CancellationToken ct)
    {
        // A declared length over the limit is refused before any read. Without that header, the
        // loop enforces the limit while reading.
        if (resp.Content.Headers.ContentLength is { } length && length > max) return null;
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before writing. With max 1000, reads of 900 and then 200 return
            // null, while exactly 1000 bytes are accepted.
            if (ms.Length + read > max) return null;
            ms.Write(buf, 0, read);
        }
        return ms.ToArray();
    }
}

public sealed record DiskSnapshot(
    IReadOnlyDictionary<string, DiskEntry> Files,
    IReadOnlyDictionary<string, DiskEntry> Tools,
    long RehashMs);

public sealed record ExecResult(
    int ObjectsDownloaded,
    int ToolsDownloaded,
    IReadOnlyList<string> Deleted);
