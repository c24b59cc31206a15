using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Melrotec.Core.Contract;

namespace Melrotec.Core.Overrides;

/// <summary>
/// Скрытые тестовые настройки лаунчера: версия пака с хешем манифеста,
/// сервер и папка ленты обновлений.
///
/// Файл: %AppData%\Melrotec\overrides.json, не больше 64 КБ.
/// </summary>
public sealed record LauncherOverrides(
    string? PackVersion, string? PackManifestSha256, string? Server, string? UpdateFeedDir = null)
{
    /// <summary>Хоть одна настройка задана.</summary>
    public bool Any => PackVersion is not null || Server is not null || UpdateFeedDir is not null;
}

/// <summary>
/// Результат загрузки настроек: либо настройки, либо причина отказа.
/// Нет файла — штатный режим без настроек и без ошибки.
/// </summary>
public sealed record OverridesLoad(LauncherOverrides? Value, string? Error)
{
    /// <summary>Штатный режим: файла нет.</summary>
    public static OverridesLoad None { get; } = new(null, null);

    /// <summary>Файл испорчен или задана хоть одна настройка.</summary>
    public bool TestMode => Error is not null || (Value?.Any ?? false);

    /// <summary>Строка предупреждения о тестовом режиме или null в штатном.</summary>
    public string? BannerText
    {
        get
        {
            if (Error is not null)
                return "ТЕСТОВЫЙ РЕЖИМ: скрытая настройка испорчена — " + Error;
            // Past this check Any is true, so parts always has at least one item.
            if (Value?.Any != true)
                return null;
            var parts = new List<string>();
            if (Value.PackVersion is not null) parts.Add("пак " + Value.PackVersion);
            if (Value.Server is not null) parts.Add("сервер " + Value.Server);
            if (Value.UpdateFeedDir is not null) parts.Add("лента обновлений " + Value.UpdateFeedDir);
            return "ТЕСТОВЫЙ РЕЖИМ: " + string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Shows only TestMode. Values and the error text are left out.
    /// </summary>
    public override string ToString() => "OverridesLoad { TestMode = " + TestMode + " }";
}

/// <summary>Чтение и проверка файла скрытых настроек.</summary>
public static class OverridesFile
{
    public const string FileName = "overrides.json";
    public const int MaxBytes = 64 * 1024;

    /// <summary>Папка ленты — полный путь на локальном диске, только из
    /// латиницы, цифр, точки, подчёркивания и дефиса.</summary>
    public const int MaxFeedDirLength = 100;
    private static readonly Regex FeedDirForm = new(
        @"^[A-Za-z]:\\[A-Za-z0-9_.-]+(\\[A-Za-z0-9_.-]+)*$", RegexOptions.CultureInvariant);

    /// <summary>Допустимые значения сервера.</summary>
    public static readonly IReadOnlyList<string> AllowedServers =
        ["play.game-server.example:25565", "play.game-server.example:25566"];

    private static readonly HashSet<string> Keys =
        new(StringComparer.Ordinal) { "packVersion", "packManifestSha256", "server", "updateFeedDir" };

    public static string DefaultPath()
    {
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(appdata, "Melrotec", FileName);
    }

    public static OverridesLoad Load(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return OverridesLoad.None;
            // The size is checked before reading, so an oversized file is never loaded.
            if (fi.Length > MaxBytes) return Bad("файл больше 64 КБ");
            return Parse(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Bad("файл не читается (" + e.GetType().Name + ")");
        }
    }

    /// <summary>Разбор содержимого файла. Проверку папки ленты можно подменить
    /// через feedDirProbe; по умолчанию — ProbeFeedDir.</summary>
    public static OverridesLoad Parse(byte[] bytes,
                                      Func<string, FeedDirState>? feedDirProbe = null)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(bytes); }
        catch (JsonException) { return Bad("не JSON"); }

        // doc is disposed on every return below.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Bad("не объект");

            string? packVersion = null, packSha = null, server = null, feedDir = null;
            // If a key repeats, the later value wins. A later null leaves the earlier value in
            // place.
            foreach (JsonProperty prop in root.EnumerateObject())
            {
                // One unknown key rejects the whole file instead of being ignored. The key is
                // echoed clipped to 32 characters.
                if (!Keys.Contains(prop.Name)) return Bad("незнакомый ключ " + Clip(prop.Name));
                // An explicit null means the same as a missing key.
                if (prop.Value.ValueKind == JsonValueKind.Null) continue; // «настройки нет»
                if (prop.Value.ValueKind != JsonValueKind.String)
                    return Bad("значение " + prop.Name + " — не строка");
                switch (prop.Name)
                {
                    case "packVersion": packVersion = prop.Value.GetString(); break;
                    case "packManifestSha256": packSha = prop.Value.GetString(); break;
                    case "updateFeedDir": feedDir = prop.Value.GetString(); break;
                    // Only "server" can reach this branch, because Keys holds four names and the
                    // other three have their own cases.
                    default: server = prop.Value.GetString(); break;
                }
            }

            // The version and its manifest hash must be given together or not at all.
            if ((packVersion is null) != (packSha is null))
                return Bad("packVersion задаётся только вместе с packManifestSha256");
            if (packVersion is not null &&
                (!VersionId.IsValid(packVersion) || !VersionId.IsSha256(packSha)))
                return Bad("packVersion или packManifestSha256 не по контракту склада");
            // Matching is exact and case-sensitive against AllowedServers.
            if (server is not null && !AllowedServers.Contains(server, StringComparer.Ordinal))
                return Bad("server — только " + string.Join(" или ", AllowedServers));
            if (feedDir is not null &&
                CheckFeedDir(feedDir, feedDirProbe ?? ProbeFeedDir) is { } why)
                return Bad(why);

            return new OverridesLoad(
                new LauncherOverrides(packVersion, packSha, server, feedDir), null);
        }
    }

    /// <summary>Проверка формы пути папки ленты, затем её состояния на диске.
    /// Null — папка годна, иначе причина отказа.</summary>
    private static string? CheckFeedDir(string dir, Func<string, FeedDirState> probe)
    {
        // The form check runs before any disk access: a drive letter, ":\", then Latin segments.
        // "C:\jn84feed" passes, while "\\host\share" and "C:\a.\b" fail. Skip(1) leaves the drive
        // part out of the trailing-dot check.
        if (dir.Length > MaxFeedDirLength || !FeedDirForm.IsMatch(dir)
            || dir.Split('\\').Skip(1).Any(part => part.EndsWith('.')))
            return "updateFeedDir — только полный путь к папке на этом ПК латиницей, например C:\\jn84feed (без адресов и сетевых папок)";
        // The probe runs only after the form check passes. Any state other than Ok or Link is
        // reported as a missing folder.
        return probe(dir) switch
        {
            FeedDirState.Ok => null,
            FeedDirState.Link => "updateFeedDir — папка-ссылка или ссылка по дороге к ней",
            _ => "updateFeedDir — такой папки нет",
        };
    }

    // Папка должна существовать на локальном несъёмном диске, и ни она,
    // ни её предки не должны быть точками повторного анализа (ссылками).
    public static FeedDirState ProbeFeedDir(string path)
    {
        // Outside Windows every feed folder counts as missing.
        if (!OperatingSystem.IsWindows()) return FeedDirState.Missing;
        try
        {
            // When reached through CheckFeedDir, the form check guarantees that path[..3] is the
            // "X:\" drive root.
            if (new DriveInfo(path[..3]).DriveType != DriveType.Fixed) return FeedDirState.Missing;
            var dir = new DirectoryInfo(path);
            if (!dir.Exists) return FeedDirState.Missing; // создавать надо вручную, не наугад
            // Walks up to the drive root. A reparse point on the folder or on any ancestor gives
            // Link.
            for (DirectoryInfo? d = dir; d != null; d = d.Parent)
                if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                    return FeedDirState.Link;
            return FeedDirState.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException) { return FeedDirState.Missing; }
    }

    private static string Clip(string s) => s.Length <= 32 ? s : s[..32] + "…";

    private static OverridesLoad Bad(string why) => new(null, why);
}
