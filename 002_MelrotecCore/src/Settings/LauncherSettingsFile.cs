using System.IO;
using System.Text.Json;

namespace Melrotec.Core.Settings;

/// <summary>
/// Reads and writes <see cref="LauncherSettings"/> at a path given by the caller.
/// Load falls back to the defaults; save leaves no <c>.tmp</c> behind.
/// </summary>
public static class LauncherSettingsFile
{
    public const string FileName = "settings.json";
    public const int MaxBytes = 64 * 1024;
    public const int MaxMemoryGb = 1024;

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Melrotec", FileName);

    /// <summary>A missing or unreadable file yields the defaults.</summary>
    public static LauncherSettings Load(string path) =>
        TryLoad(path, out var s) ? s : LauncherSettings.Default;

    /// <returns><c>true</c> when there is nothing to warn about — including "file absent". <c>false</c> means the
    /// file is there but cannot be read (locked, denied), so the caller can say so instead of pretending the
    /// launcher was never configured.</returns>
    public static bool TryLoad(string path, out LauncherSettings settings)
    {
        settings = LauncherSettings.Default;
        byte[] bytes;
        try
        {
            var fi = new FileInfo(path);
            // An oversized file is treated like an absent one: defaults, and true, so there is no
            // warning.
            if (!fi.Exists || fi.Length > MaxBytes) return true;
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return true;
            string? dir = null;
            // A string that cannot be decoded loses only gameDir; memoryGb is still read.
            try { dir = doc.RootElement.TryGetProperty("gameDir", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null; }
            catch (InvalidOperationException) { dir = null; }
            // Only whole numbers from 1 to MaxMemoryGb are kept. Fractions, values past int range
            // and 0 become null.
            int? mem = doc.RootElement.TryGetProperty("memoryGb", out var m) && m.ValueKind == JsonValueKind.Number
                       && m.TryGetInt32(out var gb) && gb is >= 1 and <= MaxMemoryGb
                ? gb
                : null;
            settings = new LauncherSettings(dir, mem);
            return true;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return true;
        }
    }

    public static void Save(string path, LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(settings));
            // The file is written to the temp path first and then swapped in, so a crash mid-write
            // never leaves a half-written settings.json.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Runs after a successful move too. File.Delete on a missing file does not throw, so
            // this only matters when the write or move failed.
            try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
