/*
 * Resolves a player's skin and cape from a profile endpoint. LoadAsync normalizes the id, fetches
 * the profile JSON, decodes its base64 "textures" property into URLs, and downloads each texture
 * only if IsTextureUrl passes and the PNG header reports an accepted size. Every body is read
 * through ReadLimitedAsync with a hard byte cap, and each request runs under its own linked
 * timeout. Outcomes split into Default (nothing to show) and Down (backend or CDN answered wrongly
 * or not at all). Describe formats the result as one log line.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melrotec.Core.Skin;

/// <summary>
/// Resolves which skin and cape a player should appear with: PNG parsing, profile parsing,
/// the host/URL gate and HTTP.
/// </summary>
public sealed partial class SkinProfileClient
{
    public const string DefaultProfileBase =
        "https://auth.launcher.example/authlib-injector/sessionserver/session/minecraft/profile/";
    public const string TextureHost = "auth.launcher.example";
    /// <summary>
    /// Bounds nesting for both the profile and the decoded textures document. Deeper input throws
    /// JsonException, which ParseProfile turns into null.
    /// </summary>
    private static readonly JsonDocumentOptions JsonLimits = new() { MaxDepth = 8 };
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
    public const int MaxTextureBytes = 64 * 1024;
    /// <summary>
    /// Also caps the base64 text inside the profile.
    /// </summary>
    public const int MaxProfileBytes = 32 * 1024;

    private readonly HttpClient _http;
    private readonly string _profileBase;

    /// <summary>Texture URLs the profile pointed at, before gating and downloading.</summary>
    public sealed record TextureRefs(string? SkinUrl, bool Slim, string? CapeUrl);

    /// <summary>
    /// Lowercase only, because NormalizeUuid lowercases before matching.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex Uuid32Regex();

    public SkinProfileClient(HttpClient http, string? profileBase = null)
    {
        _http = http;
        _profileBase = profileBase ?? DefaultProfileBase;
    }

    /// <summary>
    /// AllowAutoRedirect off: a redirect would carry the request to a third host.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        // ConnectTimeout limits only the TCP/TLS connect. Timeout below limits the whole request,
        // and the per-call CancelAfter uses the same span.
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = ConnectTimeout,
        })
        {
            Timeout = ResponseTimeout,
        };
        http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("Melrotec-Launcher", LauncherInfo.Version));
        return http;
    }

    public static string? NormalizeUuid(string? profileId)
    {
        if (profileId is null) return null;
        // Dashes are stripped wherever they occur, so "0123ABCD-..." passes if 32 hex digits
        // remain. Any other length or character yields null.
        var hex = profileId.Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        return Uuid32Regex().IsMatch(hex) ? hex : null;
    }

    /// <summary>
    /// The ONLY gate deciding what gets downloaded from profile-provided URLs.
    /// </summary>
    public static bool IsTextureUrl(string? url)
    {
        return url is not null
            && Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, TextureHost, StringComparison.Ordinal)
            && u.IsDefaultPort
            && u.UserInfo.Length == 0
            && url.StartsWith($"https://{TextureHost}/", StringComparison.Ordinal);
    }

    /// <remarks>
    /// Reads the PNG signature and IHDR only; trailing bytes are ignored.
    /// </remarks>
    public static (int W, int H)? PngSize(ReadOnlySpan<byte> png)
    {
        // A PNG begins with an 8-byte signature, then the first chunk's 4-byte length (13 for
        // IHDR) and its type. Width and height follow big-endian at offsets 16 and 20, so 24 bytes
        // are the minimum.
        if (png.Length < 24
            || !png.Slice(0, 8).SequenceEqual(PngSignature)
            || BinaryPrimitives.ReadUInt32BigEndian(png.Slice(8, 4)) != 13
            || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return null;
        }
        uint w = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(16, 4));
        uint h = BinaryPrimitives.ReadUInt32BigEndian(png.Slice(20, 4));
        // Zero or over 4096 is refused. The cap also keeps the uint-to-int casts non-negative.
        return w is > 4096 or 0 || h is > 4096 or 0 ? null : ((int)w, (int)h);
    }

    public static TextureRefs? ParseProfile(ReadOnlySpan<byte> json)
    {
        // Empty or oversized input is rejected before any parsing.
        if (json.Length == 0 || json.Length > MaxProfileBytes) return null;

        try
        {
            string? value = null;
            // JsonDocument.Parse takes memory, not a span, so the bytes are copied into an array.
            using (var doc = JsonDocument.Parse(json.ToArray(), JsonLimits))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("properties", out var props)
                    || props.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }
                // Only the first entry named "textures" with a string value is used; later ones
                // are ignored.
                foreach (var p in props.EnumerateArray())
                {
                    if (p.ValueKind == JsonValueKind.Object
                        && p.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                        && name.GetString() == "textures"
                        && p.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        value = v.GetString();
                        break;
                    }
                }
            }

            if (value is null || value.Length > MaxProfileBytes) return null;
            // Base64 decodes to fewer bytes than its text length (4 chars give at most 3 bytes),
            // so this buffer always suffices. Invalid base64 makes TryFromBase64String return
            // false.
            var tex = new byte[value.Length];
            if (!Convert.TryFromBase64String(value, tex, out int texLen)) return null;

            // Only the texLen decoded bytes are parsed, not the whole buffer.
            using var texDoc = JsonDocument.Parse(tex.AsMemory(0, texLen), JsonLimits);
            if (texDoc.RootElement.ValueKind != JsonValueKind.Object
                || !texDoc.RootElement.TryGetProperty("textures", out var texs)
                || texs.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            string? skinUrl = null, capeUrl = null;
            bool slim = false;
            if (texs.TryGetProperty("SKIN", out var skin) && skin.ValueKind == JsonValueKind.Object)
            {
                skinUrl = UrlOf(skin);
                // Slim only when metadata.model is exactly "slim". A missing or different model
                // leaves it false.
                slim = skin.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object
                    && md.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.String
                    && model.GetString() == "slim";
            }
            if (texs.TryGetProperty("CAPE", out var cape) && cape.ValueKind == JsonValueKind.Object)
            {
                capeUrl = UrlOf(cape);
            }
            return new TextureRefs(skinUrl, slim, capeUrl);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? UrlOf(JsonElement e)
    {
        // Returns null when "url" is absent or not a string.
        return e.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
    }

    /// <summary>
    /// Loads the profile and its textures. <see cref="SkinProfile.Default"/>
    /// and <see cref="SkinProfile.Down"/> are deliberately distinct — see <see cref="SkinProfile"/>.
    /// </summary>
    public async Task<SkinProfile> LoadAsync(string? profileId, CancellationToken ct = default)
    {
        string? uuid = NormalizeUuid(profileId);
        // An unusable id returns Default without any request.
        if (uuid is null) return SkinProfile.Default;

        TextureRefs? refs;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token ends the call on either caller cancellation or the timeout.
            cts.CancelAfter(ResponseTimeout);
            using var resp = await _http.GetAsync(_profileBase + uuid, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NoContent) return SkinProfile.Default; // 204: not on this backend — not a failure
            // Any status other than 200 and 204 counts as the backend being down.
            if (resp.StatusCode != HttpStatusCode.OK) return SkinProfile.Down;
            byte[]? body = await ReadLimitedAsync(resp, MaxProfileBytes, cts.Token).ConfigureAwait(false);
            // An oversized body gives null refs and so ends as Default, not Down.
            refs = body is null ? null : ParseProfile(body);
        }
        catch (Exception)
        {
            // TaskCanceledException (timeout) lands here too.
            return SkinProfile.Down;
        }
        // Unparseable or texture-less profiles reach here too, as do bodies over the cap.
        if (refs is null) return SkinProfile.Default; // textures property absent — the same thing as a 204

        // The cape is fetched first and its Down flag is discarded, so a cape failure never marks
        // the profile Down.
        var (capeBytes, _, _) = await TextureAsync(refs.CapeUrl, isCape: true, ct).ConfigureAwait(false);
        // A missing or gate-failing skin URL gives Default without a skin request.
        if (refs.SkinUrl is null || !IsTextureUrl(refs.SkinUrl))
        {
            return new SkinProfile(null, capeBytes, false, SkinResult.Default, false);
        }

        var (skinBytes, skinHeight, skinDown) = await TextureAsync(refs.SkinUrl, isCape: false, ct).ConfigureAwait(false);
        if (skinBytes is null)
        {
            // Down only when the skin request failed or was not 200. A fetched but malformed or
            // wrong-sized PNG gives Default.
            return new SkinProfile(null, capeBytes, false, skinDown ? SkinResult.Down : SkinResult.Default, false);
        }
        // The last argument is true when the accepted skin is 32 pixels tall.
        return new SkinProfile(skinBytes, capeBytes, refs.Slim, SkinResult.Own, skinHeight == 32);
    }

    private async Task<(byte[]? Png, int Height, bool Down)> TextureAsync(string? url, bool isCape, CancellationToken ct)
    {
        // A URL failing the gate, including null, is treated as "no texture", never as Down.
        if (!IsTextureUrl(url)) return (null, 0, false);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ResponseTimeout);
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Non-200 from the texture host marks Down.
            if (resp.StatusCode != HttpStatusCode.OK) return (null, 0, true); // CDN 404 = broken config, not "no skin"

            byte[]? bytes = await ReadLimitedAsync(resp, MaxTextureBytes, cts.Token).ConfigureAwait(false);
            var size = bytes is null ? null : PngSize(bytes);
            // The size check is delegated to SkinModel per texture kind. A wrong size returns no
            // bytes but is not Down.
            return size is (int w, int h) && (isCape ? SkinModel.IsCapeSize(w, h) : SkinModel.IsSkinSize(w, h))
                ? (bytes, h, false)
                : (null, 0, false);
        }
        catch (Exception)
        {
            // Any exception, including timeout or caller cancellation, marks Down.
            return (null, 0, true);
        }
    }

    /// <param name="max">Oversize is rejected, never truncated — a cut PNG still parses in the renderer.</param>
    private static async Task<byte[]?> ReadLimitedAsync(HttpResponseMessage resp, int max, CancellationToken ct)
    {
        // A declared length over the cap is refused before the body is read.
        if (resp.Content.Headers.ContentLength is { } len && len > max) return null;
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One spare byte detects oversize. With max 32768, a 40000-byte body stops at 32769 bytes
        // and is rejected.
        var buf = new byte[max + 1];
        int got = 0;
        while (got < buf.Length)
        {
            int read = await stream.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
            if (read == 0) break;
            got += read;
        }
        // Copies only the bytes received.
        return got > max ? null : buf[..got];
    }

    /// <summary>The single grep line.</summary>
    public static string Describe(SkinProfile p) => new StringBuilder("skin ")
        .Append(p.ReportResult).Append(' ').Append(p.ReportModel)
        .Append(" cape=").Append(p.ReportCape).ToString();
}
