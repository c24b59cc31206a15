// Stands in for the CmlLib.Core library, which no package registry here serves.
namespace CmlLib.Core;

/// <summary>
/// The game folder and the folders under it that versions, libraries and Java runtimes go to.
/// </summary>
public sealed class MinecraftPath(string basePath)
{
    public string BasePath { get; } = basePath;
    public string Versions { get; } = Path.Combine(basePath, "versions");
    public string Library { get; } = Path.Combine(basePath, "libraries");
    public string Runtime { get; set; } = Path.Combine(basePath, "runtime");

    internal string GetVersionJson(string id) => Path.Combine(Versions, id, id + ".json");

    internal string GetVersionJar(string id) => Path.Combine(Versions, id, id + ".jar");
}
