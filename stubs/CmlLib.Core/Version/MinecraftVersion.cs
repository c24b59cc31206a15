// Stands in for the CmlLib.Core library, which no package registry here serves.
using System.Text.Json.Nodes;

namespace CmlLib.Core.Version;

/// <summary>A version already merged with the one it inherits from.</summary>
public interface IVersion
{
    string Id { get; }
    IVersion? ParentVersion { get; }
    string? MainClass { get; }
    string? JavaComponent { get; }

    /// <summary>The client jar, from this version or the nearest parent that lists one.</summary>
    MFileMetadata? Client { get; }

    /// <summary>The id of the version whose folder holds the client jar.</summary>
    string? JarId { get; }

    /// <summary>This version's libraries followed by its parent's.</summary>
    IReadOnlyList<MLibrary> Libraries { get; }
}

public sealed record MFileMetadata(string? Url, string? Sha1, long Size);

/// <summary>A library jar; Path is relative to MinecraftPath.Library.</summary>
public sealed record MLibrary(string Name, string Path, MFileMetadata? Artifact);

public sealed class MinecraftVersion : IVersion
{
    public required string Id { get; init; }
    public IVersion? ParentVersion { get; init; }
    public string? MainClass { get; init; }
    public string? JavaComponent { get; init; }
    public MFileMetadata? Client { get; init; }
    public string? JarId { get; init; }
    public required IReadOnlyList<MLibrary> Libraries { get; init; }

    internal static MinecraftVersion FromJson(JsonNode root, string versionId, IVersion? parent)
    {
        var libraries = new List<MLibrary>();
        foreach (var node in root["libraries"]?.AsArray() ?? [])
        {
            var name = (string?)node?["name"];
            if (name is null)
            {
                continue;
            }

            var artifact = node!["downloads"]?["artifact"];
            libraries.Add(new MLibrary(name, (string?)artifact?["path"] ?? MavenPath(name),
                artifact is null ? null : File(artifact)));
        }

        if (parent is not null)
        {
            libraries.AddRange(parent.Libraries);
        }

        var client = root["downloads"]?["client"];
        return new MinecraftVersion
        {
            Id = (string?)root["id"] ?? versionId,
            ParentVersion = parent,
            MainClass = (string?)root["mainClass"] ?? parent?.MainClass,
            JavaComponent = (string?)root["javaVersion"]?["component"] ?? parent?.JavaComponent,
            Client = client is null ? parent?.Client : File(client),
            JarId = client is null ? parent?.JarId : versionId,
            Libraries = libraries,
        };
    }

    private static MFileMetadata File(JsonNode node) =>
        new((string?)node["url"], (string?)node["sha1"], (long?)node["size"] ?? 0);

    // "group:artifact:version[:classifier]" -> group/as/dirs/artifact/version/artifact-version[-classifier].jar
    private static string MavenPath(string name)
    {
        var p = name.Split(':');
        if (p.Length < 3)
        {
            throw new InvalidDataException("Bad library name: " + name);
        }

        var file = p[1] + "-" + p[2] + (p.Length > 3 ? "-" + p[3] : "") + ".jar";
        return string.Join('/', p[0].Replace('.', '/'), p[1], p[2], file);
    }
}
