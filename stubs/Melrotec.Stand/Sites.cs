// Stand-in for four small hosts: the log receiver https://logs.example/launcher/logs (POST application/zip
// with a Bearer token the sign-in stand-in issued; keeps the zip and answers a fresh JN-XXXX code), the
// launcher site's news feed https://launcher-site.example/launcher/news.json (stubs/data/news.json), the
// game's file distribution https://mc-files.example/versions/1.21.1/ (the version JSON, made at start from
// the client jar stand-in with its sha1 and size, and that jar), and the launcher's self-update feed
// https://launcher-downloads.example/launcher/ (the files vpk packed into the feed folder, by name).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Melrotec.Stand;

public static class Sites
{
    public const string LogsHost = "logs.example";
    public const string SiteHost = "launcher-site.example";
    public const string FilesHost = "mc-files.example";
    public const string DownloadsHost = "launcher-downloads.example";

    /// <summary>The receiver takes a bundle up to this size; the launcher packs at most 7.8 MB.</summary>
    public const long MaxZipBytes = 8_000_000;

    /// <summary>Letters of a bundle code: digits 2–9 and capitals without I and O.</summary>
    private const string CodeLetters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static void Map(WebApplication app, Tokens tokens, string dataDir, string logsDir, string clientJar,
        string feedDir)
    {
        Directory.CreateDirectory(logsDir);
        Directory.CreateDirectory(feedDir);
        var log = app.Logger;

        app.MapPost("/launcher/logs", async (HttpRequest req) =>
        {
            if (!tokens.HasBearer(req)) return Results.Unauthorized();
            if (req.ContentType is not "application/zip") return Results.StatusCode(415);
            if (req.ContentLength is not { } length || length > MaxZipBytes) return Results.StatusCode(413);
            var zip = new byte[length];
            await req.Body.ReadExactlyAsync(zip);
            List<string> entries;
            try
            {
                using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
                entries = archive.Entries.Select(e => e.FullName).ToList();
            }
            catch (InvalidDataException)
            {
                return Results.BadRequest();
            }
            string code, path;
            do
            {
                code = "JN-" + RandomNumberGenerator.GetString(CodeLetters, 4);
                path = Path.Combine(logsDir, code + ".zip");
            }
            while (File.Exists(path));
            await File.WriteAllBytesAsync(path, zip);
            log.LogInformation("приёмник логов: {Code} -> {Path}, {Bytes} байт, записи: {Entries}",
                code, path, zip.Length, string.Join(", ", entries));
            return Results.Json(new JsonObject { ["schema"] = 1, ["code"] = code }, statusCode: 201);
        }).RequireHost(LogsHost);

        app.MapGet("/launcher/news.json", () =>
            Results.Bytes(File.ReadAllBytes(Path.Combine(dataDir, "news.json")), "application/json"))
            .RequireHost(SiteHost);

        var jar = File.ReadAllBytes(clientJar);
        var versionJson = new JsonObject
        {
            ["id"] = "1.21.1",
            ["mainClass"] = "net.minecraft.client.main.Main",
            ["javaVersion"] = new JsonObject { ["component"] = "java-runtime-delta", ["majorVersion"] = 17 },
            ["downloads"] = new JsonObject
            {
                ["client"] = new JsonObject
                {
                    ["url"] = $"https://{FilesHost}/versions/1.21.1/1.21.1.jar",
                    ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(jar)),
                    ["size"] = jar.LongLength,
                },
            },
            ["libraries"] = new JsonArray(),
        }.ToJsonString();
        app.MapGet("/versions/1.21.1/1.21.1.json", () => Results.Text(versionJson, "application/json"))
            .RequireHost(FilesHost);
        app.MapGet("/versions/1.21.1/1.21.1.jar", () => Results.Bytes(jar, "application/java-archive"))
            .RequireHost(FilesHost);

        // Read on each request, so versions packed while the stand runs are offered at once.
        app.MapGet("/launcher/{file}", (string file) =>
            Path.GetFileName(file) == file && File.Exists(Path.Combine(feedDir, file))
                ? Results.File(Path.Combine(feedDir, file), "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound())
            .RequireHost(DownloadsHost);
    }
}
