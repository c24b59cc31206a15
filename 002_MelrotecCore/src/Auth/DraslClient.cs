/*
 * Talks to an authserver over HTTP. It probes the API root and runs authenticate, validate and
 * refresh calls, each turning a status code into an AuthResult. The three auth calls share
 * PostAsync, which rebuilds the JSON body from a factory on every attempt, zeroes those bytes
 * after sending, and retries a 429 with Retry-After or a fixed backoff. A 200 from authenticate or
 * refresh goes through ReadSessionAsync, which builds a Session from the accessToken and
 * selectedProfile fields. Waiting and the current time come from injectable delegates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melrotec.Core.Game;
using Melrotec.Core.Log;

namespace Melrotec.Core.Auth;

/// <summary>Клиент Drasl authserver: authenticate, validate, refresh. Токен клиента читается через делегат.</summary>
public sealed class DraslClient
{
    public const string DefaultBase = GamePins.AuthServerUrl;
    /// <summary>
    /// Used when a 429 has no usable Retry-After, and its length caps the retries: at most three
    /// waits (2, 4, 8 s), so four requests in all, before the 429 is returned.
    /// </summary>
    private static readonly TimeSpan[] Backoff = [ TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8) ];
    /// <summary>
    /// Upper bound on any wait the server asks for, so a large Retry-After cannot stall a call for
    /// longer than a minute.
    /// </summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions BodyOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private enum Route
    {
        Authenticate,
        Validate,
        Refresh,
    }

    private readonly HttpClient _http;
    private readonly string _base;
    /// <summary>
    /// Called once per authenticate; validate and refresh reuse the clientToken stored in the
    /// session instead.
    /// </summary>
    private readonly Func<string> _clientToken;
    /// <summary>
    /// Replaceable wait and clock; the defaults are Task.Delay and DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _clock;
    private readonly LauncherLog _log;

    public DraslClient(HttpClient http, Func<string> clientToken, string? baseUrl = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? clock = null, LauncherLog? log = null)
    {
        _http = http;
        _clientToken = clientToken;
        _base = (baseUrl ?? DefaultBase).TrimEnd('/');
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _log = log ?? LauncherLog.None;
    }

    /// <summary>HTTP-клиент для обращений к серверу.
    /// Авторедиректы выключены — читается сам код и тело ответа.</summary>
    public static HttpClient CreateHttpClient()
    {
        // Because redirects are not followed, a 3xx reaches the callers as its own code and falls
        // into their Unavailable branch.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
        });
        // The overall 30 s timeout also covers the 10 s connect phase.
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Melrotec-Launcher", LauncherInfo.Version));
        return http;
    }

    /// <summary>
    /// Запрос к корню API. Тело читается только при коде 200, иначе возвращается (код, null);
    /// сбой сети — (0, null).
    /// </summary>
    public async Task<(int Code, byte[]? Body)> GetApiRootAsync(CancellationToken ct = default)
    {
        try
        {
            // Issues a GET on the base URL itself, with nothing appended.
            using var resp = await _http.GetAsync(_base, ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            _log.Info("drasl api root -> " + code);
            if (code != 200) return (code, null);
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            return (code, body);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.Warn("drasl api root -> network " + ex.GetType().Name);
            return (0, null);
        }
    }

    /// <summary>authenticate. Тело запроса с паролем затирается после отправки.</summary>
    public async Task<AuthResult> AuthenticateAsync(string login, string password, CancellationToken ct = default)
    {
        // No request is sent for a blank login or an empty password; a password made only of
        // spaces is still sent.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password)) return AuthResult.Empty;
        var clientToken = _clientToken();
        // The body is a factory so each retry serializes a fresh array, because PostAsync clears
        // the previous one after sending.
        using var reply = await PostAsync(Route.Authenticate, () => JsonSerializer.SerializeToUtf8Bytes(
            new AuthenticateBody(login, password, clientToken, new AgentBody("Minecraft", 1), true), BodyOptions), ct).ConfigureAwait(false);
        // The using on reply disposes the response after this switch, including after
        // ReadSessionAsync has read the body; network failure (code 0) maps to Unavailable with
        // code 0.
        return reply.Code switch
        {
            200 => await ReadSessionAsync(reply.Response!, "authenticate", clientToken, login, null, ct).ConfigureAwait(false),
            403 => new AuthResult(AuthStatus.InvalidCredentials, null, 403),
            429 => new AuthResult(AuthStatus.RateLimited, null, 429),
            _ => new AuthResult(AuthStatus.Unavailable, null, reply.Code),
        };
    }

    /// <summary>validate. Валиден только 204, тело ответа не читается.</summary>
    public async Task<AuthResult> ValidateAsync(Session session, CancellationToken ct = default)
    {
        // Only the status matters here; on 204 the same session object is returned unchanged.
        using var reply = await PostAsync(Route.Validate, () => JsonSerializer.SerializeToUtf8Bytes(
            new TokenBody(session.AccessToken, session.ClientToken), BodyOptions), ct).ConfigureAwait(false);
        return reply.Code switch
        {
            204 => new AuthResult(AuthStatus.Ok, session, 204),
            403 => new AuthResult(AuthStatus.InvalidCredentials, null, 403),
            429 => new AuthResult(AuthStatus.RateLimited, null, 429),
            _ => new AuthResult(AuthStatus.Unavailable, null, reply.Code),
        };
    }

    /// <summary>refresh. Используется clientToken прежней сессии.</summary>
    public async Task<AuthResult> RefreshAsync(Session session, CancellationToken ct = default)
    {
        // Passing the old session lets ReadSessionAsync keep its profile values when the response
        // omits selectedProfile.
        using var reply = await PostAsync(Route.Refresh, () => JsonSerializer.SerializeToUtf8Bytes(
            new RefreshBody(session.AccessToken, session.ClientToken, true), BodyOptions), ct).ConfigureAwait(false);
        return reply.Code switch
        {
            200 => await ReadSessionAsync(reply.Response!, "refresh", session.ClientToken, session.Login, session, ct).ConfigureAwait(false),
            403 => new AuthResult(AuthStatus.InvalidCredentials, null, 403),
            429 => new AuthResult(AuthStatus.RateLimited, null, 429),
            _ => new AuthResult(AuthStatus.Unavailable, null, reply.Code),
        };
    }

    private async Task<Reply> PostAsync(Route r, Func<byte[]> makeBody, CancellationToken ct)
    {
        var route = RoutePath(r);
        var url = _base + "/authserver/" + route;
        // The loop exits only by returning or by an exception; the only path that repeats it is a
        // 429 with retries left.
        for (var attempt = 0; ; attempt++)
        {
            byte[] body = makeBody();
            HttpResponseMessage resp;
            try
            {
                // The content is disposed at the end of the try block, and the finally below
                // zeroes the body whether or not the send threw.
                using var content = new ByteArrayContent(body);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                resp = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                _log.Warn("drasl " + route + " -> network " + ex.GetType().Name);
                return new Reply(0, null);
            }
            finally
            {
                Array.Clear(body);
            }
            var code = (int)resp.StatusCode;
            _log.Info("drasl " + route + " -> " + code);
            // The response is handed to the caller inside Reply, and the caller is responsible for
            // disposing it.
            if (code != 429 || attempt >= Backoff.Length) return new Reply(code, resp);
            // A header "Retry-After: 5" gives 5 s; without the header, the second 429 (attempt 1)
            // waits Backoff[1] = 4 s.
            var retryAfter = RetryAfter(resp) ?? Backoff[attempt];
            // The rejected response is released before the wait because the next iteration sends a
            // new request.
            resp.Dispose();
            _log.Info("drasl " + route + " -> 429, пауза " + (int)retryAfter.TotalSeconds + " с");
            // Cancelling during the pause throws out of PostAsync rather than returning a Reply.
            await _delay(retryAfter, ct).ConfigureAwait(false);
        }
    }

    private static string RoutePath(Route r) => r switch
    {
        Route.Authenticate => "authenticate",
        Route.Validate => "validate",
        Route.Refresh => "refresh",
        _ => throw new ArgumentOutOfRangeException(nameof(r)),
    };

    /// <summary>
    /// A delta takes precedence over a date; a date is measured against the injected clock. A date
    /// 90 s ahead yields 60 s, and a past date yields zero, meaning retry at once. Null (no header)
    /// makes the caller use Backoff.
    /// </summary>
    private TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var h = resp.Headers.RetryAfter;
        TimeSpan? wait = default;
        if (h?.Delta is { } delta) wait = delta;
        else if (h?.Date is { } date) wait = date - _clock();
        if (wait is null) return default;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        if (wait > MaxRetryAfter) return MaxRetryAfter;
        return wait;
    }

    private async Task<AuthResult> ReadSessionAsync(HttpResponseMessage resp, string route, string clientToken, string login, Session? previous, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Valid JSON that is not an object, such as an array, counts as an unusable 200.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    _log.Warn("drasl " + route + " -> 200, тело не объект");
                    return new AuthResult(AuthStatus.Unavailable, null, 200);
                }
                // accessToken is accepted only as a JSON string; any other type leaves the token
                // null.
                string? token = root.TryGetProperty("accessToken", out var at) && at.ValueKind == JsonValueKind.String ? at.GetString() : null;
                // Profile fields start from the previous session on refresh and from empty strings
                // on authenticate.
                string profileId = previous?.ProfileId ?? string.Empty, profileName = previous?.ProfileName ?? string.Empty;
                if (root.TryGetProperty("selectedProfile", out var sp) && sp.ValueKind == JsonValueKind.Object)
                {
                    // Each field is replaced only when present as a string, so a partial
                    // selectedProfile keeps the other value.
                    profileId = sp.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() ?? profileId : profileId;
                    profileName = sp.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? profileName : profileName;
                }
                else if (previous is null)
                {
                    profileName = string.Empty;
                }
                // A missing token or an empty profile name rejects the 200; an empty profileId is
                // still accepted.
                if (string.IsNullOrEmpty(token) || profileName.Length == 0)
                {
                    _log.Warn("drasl " + route + " -> 200 без токена или профиля");
                    return new AuthResult(AuthStatus.Unavailable, null, 200);
                }
                // The new session is stamped with the injected clock and carries the clientToken
                // that was sent.
                return new AuthResult(AuthStatus.Ok, new Session(token, clientToken, profileId, profileName, login, _clock()), 200);
            }
            finally
            {
                // The raw response bytes are zeroed whether parsing succeeds or fails.
                Array.Clear(body);
            }
        }
        catch (Exception ex) when ((ex is JsonException or HttpRequestException or InvalidOperationException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.Warn("drasl " + route + " -> 200, тело не разобрано: " + ex.GetType().Name);
            return new AuthResult(AuthStatus.Unavailable, null, 200);
        }
    }

    /// <summary>
    /// Pairs the status with the response that still has to be read; a network failure is code 0
    /// with no response.
    /// </summary>
    private sealed record Reply(int Code, HttpResponseMessage? Response) : IDisposable
    {
        public void Dispose() => Response?.Dispose();
    }

    private sealed record TokenBody([property: JsonPropertyName("accessToken")] string? AccessToken,
        [property: JsonPropertyName("clientToken")] string? ClientToken)
    {
        /// <summary>
        /// Overriding ToString stops the record from printing the token values if the object is
        /// ever logged or formatted.
        /// </summary>
        public override string ToString() => "TokenBody";
    }

    private sealed record RefreshBody([property: JsonPropertyName("accessToken")] string? AccessToken,
        [property: JsonPropertyName("clientToken")] string? ClientToken, [property: JsonPropertyName("requestUser")] bool RequestUser)
    {
        public override string ToString() => "RefreshBody";
    }

    /// <summary>
    /// Sent as the agent object with name "Minecraft" and version 1.
    /// </summary>
    private sealed record AgentBody([property: JsonPropertyName("name")] string? Name, [property: JsonPropertyName("version")] int Version);

    private sealed record AuthenticateBody([property: JsonPropertyName("username")] string? Username,
        [property: JsonPropertyName("password")] string? Password, [property: JsonPropertyName("clientToken")] string? ClientToken,
        [property: JsonPropertyName("agent")] AgentBody? Agent, [property: JsonPropertyName("requestUser")] bool RequestUser)
    {
        /// <summary>
        /// Replaces the generated text that would otherwise include the password.
        /// </summary>
        public override string ToString() => "AuthenticateBody";
    }
}
