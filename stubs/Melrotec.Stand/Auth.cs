// Stand-in for the Drasl sign-in server at https://auth.launcher.example: the authlib-injector API root
// (metadata), authserver authenticate/validate/refresh, the sessionserver profile with its textures property,
// and the skin files the textures point at. Accounts come from stubs/data/accounts.json; access tokens are
// random and live in memory only, so a restart of the stand ends every session.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melrotec.Stand;

/// <summary>One account of stubs/data/accounts.json; Uuid is 32 hex digits without dashes.</summary>
public sealed record Account(string Username, string Password, string Uuid, string Name, string? Skin, string? Model);

public sealed class Accounts(IReadOnlyList<Account> all)
{
    public IReadOnlyList<Account> All { get; } = all;

    public static Accounts Load(string dataDir) => new(
        JsonSerializer.Deserialize<List<Account>>(File.ReadAllBytes(Path.Combine(dataDir, "accounts.json")),
            JsonSerializerOptions.Web) ?? []);

    public Account? ByLogin(string? login) =>
        All.FirstOrDefault(a => string.Equals(a.Username, login, StringComparison.OrdinalIgnoreCase));

    public Account? ByUuid(string uuid) =>
        All.FirstOrDefault(a => string.Equals(a.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Access tokens the sign-in stand-in issued; the store and the log receiver accept only these.</summary>
public sealed class Tokens
{
    public sealed record Grant(Account Account, string ClientToken);

    private readonly ConcurrentDictionary<string, Grant> _live = new(StringComparer.Ordinal);

    public string Issue(Account account, string clientToken)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _live[token] = new Grant(account, clientToken);
        return token;
    }

    public Grant? Find(string? token) => token is not null && _live.TryGetValue(token, out var g) ? g : null;

    public void Revoke(string token) => _live.TryRemove(token, out _);

    /// <summary>True when the request carries "Authorization: Bearer &lt;live token&gt;".</summary>
    public bool HasBearer(HttpRequest request)
    {
        var h = request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) && Find(h["Bearer ".Length..].Trim()) is not null;
    }
}

public static class AuthServer
{
    public const string Host = "auth.launcher.example";
    private const string Root = "/authlib-injector";

    private sealed record Credentials(string? Username, string? Password, string? ClientToken, bool RequestUser);

    private sealed record TokenPair(string? AccessToken, string? ClientToken, bool RequestUser);

    public static void Map(WebApplication app, Accounts accounts, Tokens tokens, string dataDir)
    {
        var signer = RSA.Create(2048);
        // Skin files are published under their sha256, as Drasl names its texture files.
        var skins = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var skinUrl = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var a in accounts.All.Where(a => a.Skin is not null))
        {
            var png = File.ReadAllBytes(Path.Combine(dataDir, a.Skin!));
            var sha = Convert.ToHexStringLower(SHA256.HashData(png));
            skins[sha] = png;
            skinUrl[a.Uuid] = $"https://{Host}/web/texture/skin/{sha}.png";
        }

        var g = app.MapGroup("").RequireHost(Host);

        g.MapGet(Root, () => Results.Json(new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["serverName"] = "Melrotec — стенд входа",
                ["implementationName"] = "Melrotec.Stand",
                ["implementationVersion"] = "1.0.0",
                ["links"] = new JsonObject { ["homepage"] = $"https://{Host}/" },
                ["feature.non_email_login"] = true,
            },
            ["skinDomains"] = new JsonArray(Host),
            ["signaturePublickey"] = signer.ExportSubjectPublicKeyInfoPem(),
        }));

        g.MapPost(Root + "/authserver/authenticate", async (HttpRequest req) =>
        {
            var body = await ReadAsync<Credentials>(req);
            if (body is null) return BadRequest();
            var account = accounts.ByLogin(body.Username);
            if (account is null || body.Password != account.Password)
                return Forbidden("Invalid credentials. Invalid username or password.");
            // An absent client token is made up here, as the Yggdrasil protocol asks.
            var clientToken = string.IsNullOrEmpty(body.ClientToken)
                ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) : body.ClientToken;
            return Results.Json(SessionReply(account, tokens.Issue(account, clientToken), clientToken, body.RequestUser));
        });

        g.MapPost(Root + "/authserver/validate", async (HttpRequest req) =>
        {
            var body = await ReadAsync<TokenPair>(req);
            if (body is null) return BadRequest();
            return Matches(tokens.Find(body.AccessToken), body.ClientToken) ? Results.NoContent() : Forbidden("Invalid token.");
        });

        g.MapPost(Root + "/authserver/refresh", async (HttpRequest req) =>
        {
            var body = await ReadAsync<TokenPair>(req);
            if (body is null) return BadRequest();
            var grant = tokens.Find(body.AccessToken);
            if (!Matches(grant, body.ClientToken)) return Forbidden("Invalid token.");
            tokens.Revoke(body.AccessToken!);
            var fresh = tokens.Issue(grant!.Account, grant.ClientToken);
            return Results.Json(SessionReply(grant.Account, fresh, grant.ClientToken, body.RequestUser));
        });

        g.MapGet(Root + "/sessionserver/session/minecraft/profile/{id}", (string id, string? unsigned) =>
        {
            var account = accounts.ByUuid(id.Replace("-", string.Empty, StringComparison.Ordinal));
            // An unknown profile gets 204, as the session server answers for a name nobody has.
            if (account is null) return Results.NoContent();
            var textures = new JsonObject();
            if (skinUrl.TryGetValue(account.Uuid, out var url))
            {
                var skin = new JsonObject { ["url"] = url };
                if (account.Model == "slim") skin["metadata"] = new JsonObject { ["model"] = "slim" };
                textures["SKIN"] = skin;
            }
            var value = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["profileId"] = account.Uuid,
                ["profileName"] = account.Name,
                ["textures"] = textures,
            }.ToJsonString()));
            var property = new JsonObject { ["name"] = "textures", ["value"] = value };
            if (unsigned == "false")
                property["signature"] = Convert.ToBase64String(signer.SignData(Encoding.ASCII.GetBytes(value),
                    HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            return Results.Json(new JsonObject
            {
                ["id"] = account.Uuid,
                ["name"] = account.Name,
                ["properties"] = new JsonArray(property),
            });
        });

        g.MapGet("/web/texture/skin/{file}", (string file) =>
            file.EndsWith(".png", StringComparison.Ordinal) && skins.TryGetValue(file[..^4], out var png)
                ? Results.Bytes(png, "image/png")
                : Results.NotFound());
    }

    /// <summary>A token matches when it is live and the client token, if sent, is the one it was issued to.</summary>
    private static bool Matches(Tokens.Grant? grant, string? clientToken) =>
        grant is not null && (string.IsNullOrEmpty(clientToken) || clientToken == grant.ClientToken);

    private static JsonObject SessionReply(Account a, string accessToken, string clientToken, bool requestUser)
    {
        JsonObject Profile() => new() { ["id"] = a.Uuid, ["name"] = a.Name };
        var reply = new JsonObject
        {
            ["accessToken"] = accessToken,
            ["clientToken"] = clientToken,
            ["availableProfiles"] = new JsonArray(Profile()),
            ["selectedProfile"] = Profile(),
        };
        if (requestUser) reply["user"] = new JsonObject { ["id"] = a.Uuid, ["properties"] = new JsonArray() };
        return reply;
    }

    private static async Task<T?> ReadAsync<T>(HttpRequest req) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(req.Body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Forbidden(string message) => Results.Json(
        new JsonObject { ["error"] = "ForbiddenOperationException", ["errorMessage"] = message }, statusCode: 403);

    private static IResult BadRequest() => Results.Json(
        new JsonObject { ["error"] = "IllegalArgumentException", ["errorMessage"] = "Bad request body." }, statusCode: 400);
}
