using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melrotec.Core.News;

/// <summary>
/// Лента новостей лаунчера для главного меню.
///
/// Один GET по фиксированному адресу <see cref="Url"/>. Тело берётся не больше
/// <see cref="MaxBytes"/> и только со схемой 1. В ленту попадают не больше
/// <see cref="MaxItems"/> записей, новые сверху. При любой неудаче лента не
/// выдаётся: результат Down или Bad.
/// </summary>
public static partial class NewsFeed
{
    /// <summary>Фиксированный адрес ленты.</summary>
    public const string Url = "https://launcher-site.example/launcher/news.json";

    /// <summary>Префикс ссылок ленты. Допускаются только свои страницы под https
    /// (кнопка «подробнее» ведёт в браузер).</summary>
    public const string SitePrefix = "https://launcher-site.example/";

    /// <summary>Предельный размер тела ответа в байтах.</summary>
    public const int MaxBytes = 32 * 1024;
    public const int MaxItems = 5;

    /// <summary>Пределы карточки. Что длиннее, обрезается с многоточием.</summary>
    public const int MaxTitle = 60;
    public const int MaxText = 300;
    public const int MaxLines = 3;

    private const string Ellipsis = "…";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [GeneratedRegex("^[0-9]{4}-[0-9]{2}-[0-9]{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex DateRegex();

    [GeneratedRegex("^https://launcher-site\\.example/[A-Za-z0-9\\-._~/?#&=%+]*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex LinkRegex();

    /// <summary>Ссылка карточки ведёт строго на свои страницы под https. Запись без
    /// ссылки или с чужой ссылкой всё равно разбирается, только без кнопки «подробнее».
    /// Здесь проверяется <c>Uri.IsDefaultPort</c>: у https без явного порта
    /// <c>Uri.Port</c> и так равен 443.</summary>
    public static bool IsSiteLink(string? link)
    {
        // The prefix test and the character whitelist run before Uri parsing, so only plain ASCII
        // links under the site root reach TryCreate; any other link is treated as absent.
        if (link is null || !link.StartsWith(SitePrefix, StringComparison.Ordinal) || !LinkRegex().IsMatch(link)) return false;
        // Host is compared ordinally and must match exactly, and user info is rejected, so a link
        // that only starts with the site text is refused.
        return Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.Equals(uri.Host, "launcher-site.example", StringComparison.Ordinal)
            && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }

    /// <summary>Разбор всего тела. Всё, что не подходит под схему 1, отбрасывается.</summary>
    public static NewsLoad Parse(byte[] bytes)
    {
        // An empty body or one over MaxBytes is rejected before JSON parsing; FetchAsync can pass
        // at most MaxBytes here.
        if (bytes.Length == 0 || bytes.Length > MaxBytes) return NewsLoad.Bad;

        try
        {
            // MaxDepth 16 limits nesting; deeper input throws JsonException and becomes Bad.
            using (var doc = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 16 }))
            {
                JsonElement root = doc.RootElement;
                // The whole feed is Bad unless the root is an object, schema is exactly the
                // integer 1, and items is an array. A schema such as 1.5 or 2 fails here.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("schema", out JsonElement schema)
                    || schema.ValueKind != JsonValueKind.Number
                    || !schema.TryGetInt32(out int sch) || sch != 1
                    || !root.TryGetProperty("items", out JsonElement items)
                    || items.ValueKind != JsonValueKind.Array)
                    return NewsLoad.Bad;

                var acc = new List<NewsItem>();
                // Bad entries are skipped one by one, so one broken item does not discard the
                // feed.
                foreach (JsonElement e in items.EnumerateArray())
                {
                    NewsItem? item = ParseItem(e);
                    if (item is not null) acc.Add(item);
                }
                // Sorting happens before Take, so the newest MaxItems dated entries survive even
                // if the feed lists them in another order. Equal dates keep feed order because the
                // sort is stable.
                List<NewsItem> newest = acc.OrderByDescending(i => i.Date).Take(MaxItems).ToList();
                // A valid feed with no usable items gives Empty, not Bad.
                return new NewsLoad(newest.Count > 0 ? NewsResult.Ok : NewsResult.Empty, newest);
            }
        }
        catch (JsonException)
        {
            return NewsLoad.Bad;
        }
    }

    private static NewsItem? ParseItem(JsonElement e)
    {
        // An item needs a strict yyyy-MM-dd date that is also a real calendar day and a non-blank
        // title. The regex rules out extra forms the parser might accept, and TryParseExact
        // rejects a date like 2024-02-30.
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty("date", out JsonElement dateEl)
            || dateEl.ValueKind != JsonValueKind.String
            || dateEl.GetString() is not { } dateS
            || !DateRegex().IsMatch(dateS)
            || !DateOnly.TryParseExact(dateS, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out DateOnly date)
            || !e.TryGetProperty("title", out JsonElement titleEl)
            || titleEl.ValueKind != JsonValueKind.String
            || titleEl.GetString() is not { } titleS
            || string.IsNullOrWhiteSpace(titleS))
            return null;

        // Text and link are optional; a missing or non-string text becomes an empty body.
        string text = e.TryGetProperty("text", out JsonElement textEl) && textEl.ValueKind == JsonValueKind.String
            ? textEl.GetString() ?? string.Empty : string.Empty;
        string? link = e.TryGetProperty("link", out JsonElement linkEl)
            && linkEl.ValueKind == JsonValueKind.String
            && IsSiteLink(linkEl.GetString()) ? linkEl.GetString() : null;

        return new NewsItem(date, Clip(OneLine(titleS), MaxTitle),
                            ClipText(text), link);
    }

    /// <summary>Заголовок сводится в одну строку: \r убирается, перевод строки становится пробелом.</summary>
    private static string OneLine(string s) =>
        s.Replace("\r", string.Empty, StringComparison.Ordinal).Replace('\n', ' ');

    /// <summary>
    /// Output can be max + 1 characters long because the ellipsis is added after the cut. A 70-char
    /// title becomes 60 chars plus the ellipsis.
    /// </summary>
    private static string Clip(string s, int max) =>
        s.Length <= max ? s : s[..max] + Ellipsis;

    private static string ClipText(string text)
    {
        string t = text.Replace("\r", string.Empty, StringComparison.Ordinal);
        string[] lines = t.Split('\n');
        // Lines are cut first, then length. Five lines become the first three plus an ellipsis,
        // and that result is cut again at 300 characters if it is still longer.
        string clipped = lines.Length > MaxLines ? string.Join('\n', lines.Take(MaxLines)) + Ellipsis
            : string.Join('\n', lines);
        return clipped.Length <= MaxText ? clipped : clipped[..MaxText] + Ellipsis;
    }

    /// <summary>HttpClient для ленты. Авто-редирект выключен. Один и тот же таймаут
    /// стоит и на соединение, и на весь запрос.</summary>
    public static HttpClient CreateHttpClient() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = Timeout,
    })
    {
        Timeout = Timeout,
    };

    /// <summary>Загрузка ленты. Успех бывает только при успешном разборе. Ответ не 200
    /// или сбой сети дают Down, слишком большое тело даёт Bad.</summary>
    public static async Task<NewsLoad> FetchAsync(HttpClient http, CancellationToken ct = default)
    {
        try
        {
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Linking keeps the caller's cancellation, and CancelAfter also bounds reading the
                // body, which continues after GetAsync returns headers.
                cts.CancelAfter(Timeout);
                using HttpResponseMessage resp = await http.GetAsync(Url,
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // Redirects are off, so a 3xx response lands here as Down.
                if (resp.StatusCode != HttpStatusCode.OK) return NewsLoad.Down;

                long? len = resp.Content.Headers.ContentLength;
                // A declared oversize length fails fast; a missing length falls through to the
                // bounded read.
                if (len is > MaxBytes) return NewsLoad.Bad;

                await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                // One spare byte lets the loop tell a body of exactly MaxBytes from a longer one
                // that has no Content-Length.
                byte[] buf = new byte[MaxBytes + 1];
                int got = 0;
                while (got < buf.Length)
                {
                    int n = await stream.ReadAsync(buf.AsMemory(got), cts.Token).ConfigureAwait(false);
                    if (n == 0) break;
                    got += n;
                }
                // A full buffer means the body went past the limit, which gives Bad. Otherwise
                // only the bytes read are parsed.
                return got > MaxBytes ? NewsLoad.Bad : Parse(buf[..got]);
            }
        }
        catch (Exception)
        {
            // Network errors, timeouts and caller cancellation all end up here and become Down.
            return NewsLoad.Down;
        }
    }
}
