namespace Melrotec.Core.Paths;

/// <summary>
/// Проверка относительных путей файлов сборки. Путь — сегменты, разделённые
/// «/»; первый сегмент — одна из разрешённых папок, после него есть хотя бы
/// ещё один сегмент. Запрещены: пустой сегмент, «.» и «..», управляющие
/// символы, символы, запрещённые в именах Windows, точка или пробел на конце
/// сегмента, имена устройств Windows и путь длиннее MaxLength знаков.
/// </summary>
public static class InstancePathValidator
{
    /// <summary>Длина пути в знаках; длиннее — отказ, без усечения.</summary>
    public const int MaxLength = 200;

    /// <summary>Папки, с которых может начинаться путь.</summary>
    public static readonly IReadOnlyList<string> AllowedRoots =
        ["mods", "config", "kubejs", "resourcepacks", "shaderpacks"];

    // Имена устройств Windows: «CON.anything» — то же устройство, поэтому
    // сравнивается часть сегмента до первой точки.
    private static readonly HashSet<string> Devices = BuildDevices();

    private static HashSet<string> BuildDevices()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" };
        foreach (string stem in new[] { "COM", "LPT" })
        {
            // Adds COM1–COM9 and LPT1–LPT9. COM0 and LPT0 are not in the set.
            for (int n = 1; n <= 9; n++) set.Add(stem + n);
            // Superscript-digit forms are also added, so they are refused the same way as the
            // plain digits.
            set.Add(stem + "¹");
            set.Add(stem + "²");
            set.Add(stem + "³");
        }
        return set;
    }

    /// <summary>
    /// Годен ли путь. При отказе в reason — причина, при успехе — пустая строка.
    /// </summary>
    public static bool IsValid(string path, out string? reason)
    {
        if (string.IsNullOrEmpty(path)) { reason = "пустой путь"; return false; }
        if (path.Length > MaxLength)
        { reason = $"путь длиннее {MaxLength} знаков"; return false; }
        foreach (char c in path)
        {
            // Characters below space and DEL are refused before splitting, so no segment can
            // contain them.
            if (c < ' ' || c == '\x7f') { reason = "управляющий символ в пути"; return false; }
            if (c is '<' or '>' or ':' or '"' or '\\' or '|' or '?' or '*')
            { reason = "запрещённый символ в пути"; return false; }
        }

        var segments = path.Split('/');
        // A single segment such as "mods" names the allowed folder itself rather than a file
        // inside it. "mods/a" passes this check.
        if (segments.Length < 2) { reason = "путь без файла внутри разрешённой папки"; return false; }
        // The root match is case-sensitive, so "Mods/a.jar" is refused.
        if (!AllowedRoots.Contains(segments[0], StringComparer.Ordinal))
        { reason = "первая папка пути не из разрешённых"; return false; }

        foreach (string seg in segments)
        {
            // This catches "mods//a" as well as a leading or trailing slash.
            if (seg.Length == 0) { reason = "пустой сегмент пути"; return false; }
            if (seg is "." or "..") { reason = "сегмент . или .. в пути"; return false; }
            if (seg.EndsWith('.') || seg.EndsWith(' '))
            { reason = "сегмент пути кончается точкой или пробелом"; return false; }
            int dot = seg.IndexOf('.');
            // Example: for "nul .txt" the part before the dot is "nul ", which trims to "nul", a
            // device name.
            string stem = (dot < 0 ? seg : seg[..dot]).TrimEnd(' ');
            if (Devices.Contains(stem)) { reason = "имя устройства Windows в пути"; return false; }
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>Все пути набора годны и без дублей без учёта регистра.</summary>
    public static bool ValidateAll(IEnumerable<string> paths, out string? reason)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in paths)
        {
            // Keeps the reason from IsValid and appends the path. Control characters in the path
            // are shown as '?' and it is cut to 80 characters.
            if (!IsValid(path, out reason)) { reason = reason + ": " + Safe(path); return false; }
            // Paths that differ only in case, such as "mods/A.jar" and "mods/a.jar", count as
            // duplicates.
            if (!seen.Add(path))
            { reason = "дубль пути без учёта регистра: " + Safe(path); return false; }
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>Полный путь внутри папки экземпляра или null, если путь негоден
    /// или выходит за её пределы.</summary>
    public static string? Resolve(string instance, string path)
    {
        if (!IsValid(path, out _)) return null;
        // The trailing separator stops the prefix check from matching a sibling folder, such as
        // "inst2" when the base is "inst".
        string baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instance))
                         + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(
            baseDir, path.Replace('/', Path.DirectorySeparatorChar)));
        // Case is ignored only on Windows.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return // строго внутри папки экземпляра, не сама папка
            target.StartsWith(baseDir, comparison) && target.Length > baseDir.Length ? target : null;
    }

    private static string Safe(string p)
    {
        string s = new(p.Select(c => c < ' ' || c == '\x7f' ? '?' : c).ToArray());
        return s.Length <= 80 ? s : s[..80] + "…";
    }
}
