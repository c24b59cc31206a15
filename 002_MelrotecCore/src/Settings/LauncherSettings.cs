using System.Text.Json.Serialization;

namespace Melrotec.Core.Settings;

/// <summary>
/// The launcher's saved choices: the game root and the memory size.
/// </summary>
public sealed record LauncherSettings(
    [property: JsonPropertyName("gameDir")] string? GameDir,
    [property: JsonPropertyName("memoryGb")] int? MemoryGb = null)
{
    /// <summary>
    /// No game folder and no memory choice. A null GameDir makes ResolveStartRoot run the picker.
    /// </summary>
    public static LauncherSettings Default { get; } = new(GameDir: null);
}
