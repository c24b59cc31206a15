// Stands in for the CmlLib.Core library, which no package registry here serves.
using System.Text.Json.Nodes;
using CmlLib.Core.FileExtractors;
using CmlLib.Core.Installers;
using CmlLib.Core.Version;

namespace CmlLib.Core;

/// <summary>
/// Resolves a version by reading its JSON from the game folder, or by downloading it and saving it
/// once it parses, and follows inheritsFrom recursively so each version is built on its parent.
/// InstallAsync then runs the configured extractors one after another in list order, and
/// GetJavaPath asks the Java extractor.
/// </summary>
public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes);

public sealed class MinecraftLauncherParameters
{
    public required MinecraftPath MinecraftPath { get; init; }
    public required HttpClient HttpClient { get; init; }

    /// <summary>Run in order by InstallAsync.</summary>
    public List<IFileExtractor>? FileExtractors { get; set; }

    public static MinecraftLauncherParameters CreateDefault(MinecraftPath path, HttpClient http) => new()
    {
        MinecraftPath = path,
        HttpClient = http,
        FileExtractors = [new JavaFileExtractor(path), new GameFileExtractor(path, http)],
    };
}

public sealed class MinecraftLauncher(MinecraftLauncherParameters parameters)
{
    // The game's file distribution; version files live at <base><id>/<id>.json.
    private const string VersionBaseUrl = "https://mc-files.example/versions/";

    /// <summary>
    /// Reads versions/&lt;id&gt;/&lt;id&gt;.json, downloading and saving it when missing, and
    /// merges it with the version it inherits from.
    /// </summary>
    public async Task<IVersion> GetVersionAsync(string versionId, CancellationToken ct = default)
    {
        var file = parameters.MinecraftPath.GetVersionJson(versionId);
        JsonNode root;
        if (File.Exists(file))
        {
            root = Parse(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false), versionId);
        }
        else
        {
            var bytes = await parameters.HttpClient.GetByteArrayAsync(
                VersionBaseUrl + versionId + "/" + versionId + ".json", ct).ConfigureAwait(false);
            // Parsed before saving so a broken answer is not kept.
            root = Parse(bytes, versionId);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, bytes, ct).ConfigureAwait(false);
        }

        var inherits = (string?)root["inheritsFrom"];
        var parent = string.IsNullOrEmpty(inherits)
            ? null
            : await GetVersionAsync(inherits, ct).ConfigureAwait(false);
        return MinecraftVersion.FromJson(root, versionId, parent);
    }

    public async ValueTask InstallAsync(IVersion version,
        IProgress<InstallerProgressChangedEventArgs>? fileProgress, IProgress<ByteProgress>? byteProgress,
        CancellationToken ct = default)
    {
        foreach (var extractor in parameters.FileExtractors ?? [])
        {
            await extractor.ExtractAsync(version, fileProgress, byteProgress, ct).ConfigureAwait(false);
        }
    }

    public string GetJavaPath(IVersion version) =>
        JavaFileExtractor.GetJavaPath(parameters.MinecraftPath, version);

    private static JsonNode Parse(byte[] bytes, string versionId) =>
        JsonNode.Parse(bytes) ?? throw new InvalidDataException("Empty version file: " + versionId);
}
