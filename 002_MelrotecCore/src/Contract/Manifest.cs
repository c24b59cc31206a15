/*
 * Turns the raw manifest bytes for one requested version into either an accepted Manifest or a
 * verdict explaining the rejection. Parse is the entry point and wraps ParseCore, which checks the
 * document from top to bottom and returns at the first failure, so a Manifest is created only at
 * the final return. File and known-tool sizes feed one running byte total capped at
 * MaxVersionBytes. Required TOML keys are checked against the accepted file list. Rebind arrays
 * are parsed last, and their own verdict is stored inside the manifest rather than deciding the
 * overall result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Melrotec.Core.Game;
using Melrotec.Core.Paths;
using Melrotec.Core.Prepare;

namespace Melrotec.Core.Contract;

/// <summary>
/// Манифест версии сборки: файлы, инструменты, обязательные ключи TOML и перепривязки.
/// Запись файла: path, sha256, size, mode. Инструменты вне списка известных пропускаются.
/// </summary>
public sealed partial record Manifest(
    string Version,
    string Minecraft,
    string NeoForge,
    IReadOnlyList<ManifestFile> Files,
    IReadOnlyList<ManifestTool> Tools,
    IReadOnlyList<ManifestKey> Keys,
    int KeysSkipped = 0,
    IReadOnlyList<ManifestRebind>? Rebinds = null,
    RebindsVerdict RebindsVerdict = RebindsVerdict.None,
    int RebindsTotal = 0,
    string? RebindsRefuseReason = null)
{
    /// <summary>Известные инструменты; прочие в манифесте пропускаются.</summary>
    public static readonly IReadOnlySet<string> KnownTools =
        new HashSet<string>(StringComparer.Ordinal) { "authlib-injector", "neoforge-installer" };

    /// <summary>Наибольшее число обязательных ключей в манифесте.</summary>
    public const int MaxKeys = 64;

    /// <summary>Наибольшая длина строкового значения обязательного ключа.</summary>
    public const int MaxKeyText = 1024;

    /// <summary>Верхняя граница размера одного файла.</summary>
    public const long MaxFileBytes = 2 * 1024L * 1024 * 1024;

    /// <summary>Суммарный объём версии (не более 20 ГБ), проверяется при разборе.</summary>
    public const long MaxVersionBytes = 20 * 1024L * 1024 * 1024;
    /// <summary>
    /// Cap on the raw JSON size in bytes (16 MiB), checked before any parsing starts.
    /// </summary>
    public const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the number of file entries; a longer files array refuses the whole manifest.
    /// </summary>
    public const int MaxFiles = 100_000;
    /// <summary>
    /// The manifest's objects field must equal this string exactly, using ordinal comparison.
    /// </summary>
    public const string ObjectsPrefix = "/pack/objects/";

    /// <summary>Секция обязательного ключа: имена через точку.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]+(\.[A-Za-z0-9_-]+)*\z", RegexOptions.CultureInvariant)]
    internal static partial Regex KeySection();

    /// <summary>Имя обязательного ключа: одно имя, путь через точку не допускается.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]+\z", RegexOptions.CultureInvariant)]
    internal static partial Regex KeyName();

    /// <summary>Версия инструмента — безопасное имя, ".", ".." и обход отвергаются.</summary>
    [GeneratedRegex(@"^[0-9A-Za-z]+([.+_-][0-9A-Za-z]+)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex ToolVersion();

    /// <summary>
    /// Sum of all file and tool sizes; for a manifest built by Parse it equals the running total
    /// that was kept at or below MaxVersionBytes, so it stays well inside a long.
    /// </summary>
    public long TotalBytes => Files.Sum(static f => f.Size) + Tools.Sum(static t => t.Size);

    /// <summary>Разбор манифеста. expectedVersion — версия, по которой он запрошен (защита от подмены ответа).</summary>
    public static ManifestParse Parse(byte[] json, string expectedVersion)
    {
        try
        {
            // JsonException is handled inside ParseCore around document parsing only; here only
            // InvalidOperationException is turned into a refusal.
            return ParseCore(json, expectedVersion);
        }
        catch (InvalidOperationException)
        {
            // Строка не читается как UTF-16 — отказ, а не падение.
            return Refuse("строка в манифесте — не UTF-16");
        }
    }

    private static ManifestParse ParseCore(byte[] json, string expectedVersion)
    {
        // Null, empty or oversized input is refused before JsonDocument sees it, so a 17 MiB body
        // is never parsed.
        if (json is null || json.Length == 0 || json.Length > MaxBytes)
        {
            return Refuse("манифест пустой или слишком большой");
        }

        JsonDocument document;
        try
        {
            // Malformed JSON throws JsonException here and becomes a Refused verdict instead of
            // propagating.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return Refuse("манифест — не JSON");
        }

        // The document is disposed when this block ends, so every value kept in the result is read
        // out as a string or number inside it.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Refuse("манифест — не объект");
            }

            // A missing, non-numeric, non-Int32 or different schema value all produce TooOld
            // rather than Refused, which points the player to a newer launcher; only exactly 1
            // continues.
            if (!root.TryGetProperty("schema", out JsonElement schema) ||
                schema.ValueKind != JsonValueKind.Number ||
                !schema.TryGetInt32(out int schemaValue) ||
                schemaValue != 1)
            {
                return new ManifestParse(ContractVerdict.TooOld, null, "схема манифеста не 1 — склад новее лаунчера");
            }

            // Str returns null for a missing or non-string field, so a numeric version fails here
            // too; equality is ordinal, so the reply must name exactly the requested version.
            string? version = Str(root, "version");
            if (!VersionId.IsValid(version) || version != expectedVersion)
            {
                return Refuse("номер версии в манифесте не тот, что запрошен");
            }

            string? minecraft = Str(root, "minecraft");
            string? neoforge = Str(root, "neoforge");
            // Both values must equal the built-in game pins exactly; the non-null assertions on
            // minecraft and neoforge in the final result depend on this check.
            if (minecraft != GamePins.MinecraftVersion || neoforge != GamePins.NeoForgeVersion)
            {
                // Манифест для другой сборки — нужен новый лаунчер, разбор останавливается.
                return new ManifestParse(ContractVerdict.TooOld, null, "манифест для другой версии игры — нужен новый лаунчер");
            }

            if (Str(root, "objects") != ObjectsPrefix)
            {
                return Refuse("префикс объектов не по контракту");
            }

            // The files array must hold between 1 and MaxFiles entries; a missing or empty list is
            // refused outright.
            if (!root.TryGetProperty("files", out JsonElement files) ||
                files.ValueKind != JsonValueKind.Array ||
                files.GetArrayLength() == 0 ||
                files.GetArrayLength() > MaxFiles)
            {
                return Refuse("список файлов пуст или не массив");
            }

            var list = new List<ManifestFile>(files.GetArrayLength());
            long total = 0;
            // One bad entry refuses the whole manifest; file entries are never skipped the way
            // unknown tools are.
            foreach (JsonElement f in files.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object)
                {
                    return Refuse("запись файла — не объект");
                }
                string? path = Str(f, "path");
                string? sha = Str(f, "sha256");
                string? modeText = Str(f, "mode");
                // Mode is matched case-sensitively, so "Pack" or a missing mode yields null and
                // the entry is refused below.
                PackFileMode? mode = modeText switch
                {
                    "pack" => PackFileMode.Pack,
                    "personal" => PackFileMode.Personal,
                    _ => null,
                };
                if (path is null || !VersionId.IsSha256(sha) || mode is null || !TrySize(f, out long size))
                {
                    return Refuse("запись файла не по контракту");
                }
                // Worked limit: each size is at most 2 GiB, so ten 2 GiB files reach exactly 20
                // GiB and pass, while an eleventh pushes the total past MaxVersionBytes.
                total += size;
                if (total > MaxVersionBytes)
                {
                    return Refuse("версия больше 20 ГБ");
                }
                list.Add(new ManifestFile(path, sha!, size, mode.Value));
            }

            // Paths are validated as one set only after every entry has been read, so ValidateAll
            // receives all paths together.
            if (!InstancePathValidator.ValidateAll(list.Select(static x => x.Path), out string reason))
            {
                // Все пути файлов проходят проверку валидатора.
                return Refuse("путь в манифесте отвергнут: " + reason);
            }

            // Инструменты необязательны: неизвестные пропускаются, известные проверяются
            // запись за записью и входят в общий объём версии.
            var tools = new List<ManifestTool>();
            // A missing tools field, or one that is not an array, leaves the list empty without
            // refusing.
            if (root.TryGetProperty("tools", out JsonElement toolsJson) && toolsJson.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement t in toolsJson.EnumerateArray())
                {
                    // Non-object entries and entries without a string id are treated like unknown
                    // tools and skipped.
                    string? id = t.ValueKind == JsonValueKind.Object ? Str(t, "id") : null;
                    if (id is null || !KnownTools.Contains(id))
                    {
                        continue;
                    }
                    string? toolVersion = Str(t, "version");
                    string? sha = Str(t, "sha256");
                    // The version is limited to 64 characters of alphanumeric runs joined by
                    // single '.', '+', '_' or '-' characters: "21.1.77" and "1.2+b3" pass, while
                    // "../x", "1..2" and "" fail.
                    if (toolVersion is null || toolVersion.Length > 64 || !ToolVersion().IsMatch(toolVersion) ||
                        !VersionId.IsSha256(sha) || !TrySize(t, out long size))
                    {
                        return Refuse($"инструмент {id} не по контракту");
                    }
                    // The duplicate check runs after field validation, so a repeated tool with a
                    // bad field is reported as off-contract rather than as a duplicate.
                    if (tools.Any(x => x.Id == id))
                    {
                        return Refuse($"инструмент {id} указан дважды");
                    }
                    // Tools add to the same running total as files, so the 20 GiB cap covers both
                    // together.
                    total += size;
                    if (total > MaxVersionBytes)
                    {
                        return Refuse("версия больше 20 ГБ");
                    }
                    tools.Add(new ManifestTool(id, toolVersion, sha!, size));
                }
            }

            // Обязательные ключи TOML-файлов версии.
            var keys = new List<ManifestKey>();
            int skipped = 0;
            // Without a keys array, keys stays empty and KeysSkipped stays zero.
            if (root.TryGetProperty("keys", out JsonElement keysJson) && keysJson.ValueKind == JsonValueKind.Array)
            {
                // The limit counts every entry, including entries that will later be skipped.
                if (keysJson.GetArrayLength() > MaxKeys)
                {
                    return Refuse($"обязательных ключей больше {MaxKeys}");
                }
                // Ключ допустим только для файла из списка файлов версии.
                var paths = new HashSet<string>(list.Select(static x => x.Path), StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonElement entry in keysJson.EnumerateArray())
                {
                    // Format and mode are compared exactly, so "TOML" counts as unknown and is
                    // skipped, not refused; every later problem refuses the whole manifest.
                    if (entry.ValueKind != JsonValueKind.Object ||
                        Str(entry, "format") != "toml" ||
                        Str(entry, "mode") != "key")
                    {
                        // Неизвестный формат или режим — запись пропускается и учитывается.
                        skipped++;
                        continue;
                    }

                    string? file = Str(entry, "file");
                    string? section = Str(entry, "section");
                    string? key = Str(entry, "key");
                    // Membership uses the case-insensitive path set, so a key for "Config/a.toml"
                    // matches a file listed as "config/A.toml".
                    if (file is null || !InstancePathValidator.IsValid(file, out _) || !paths.Contains(file))
                    {
                        return Refuse("обязательный ключ: файл не из списка файлов версии");
                    }
                    // Section and key are each capped at 128 characters. "client.render" is a
                    // valid section, while ".client", "client..render" or a key "render.distance"
                    // fail the patterns.
                    if (section is null || section.Length > 128 || !KeySection().IsMatch(section) ||
                        key is null || key.Length > 128 || !KeyName().IsMatch(key))
                    {
                        return Refuse("обязательный ключ: секция или имя не по контракту");
                    }
                    // A missing value field fails here in the same way as an unsupported value
                    // type.
                    if (!entry.TryGetProperty("value", out JsonElement jsonValue) ||
                        !TryKeyValue(jsonValue, out ManifestKeyValue value))
                    {
                        return Refuse("обязательный ключ: значение не целое, не булево и не строка");
                    }
                    // Файл сравнивается без учёта регистра, секция и имя — точно.
                    if (!seen.Add(file.ToUpperInvariant() + "\n" + section + "\n" + key))
                    {
                        return Refuse("обязательный ключ указан дважды");
                    }
                    // The reason field is optional and is stored as an empty string when it is
                    // absent or not a string.
                    keys.Add(new ManifestKey(file, section, key, value, Str(entry, "reason") ?? string.Empty));
                }
            }

            // The conflict check runs over the complete key list, after duplicates have already
            // been rejected.
            if (TomlKeyApplier.KeysConflict(keys))
            {
                return Refuse("обязательные ключи конфликтуют: значение и таблица с одним именем");
            }

            // Массивы перепривязки разбираются отдельно, со своим вердиктом.
            RebindsParse rb = ManifestRebind.ParseArray(root);

            // An accepted manifest always carries verdict Ok, and the rebind verdict, total and
            // reason travel inside it; version, minecraft and neoforge all passed equality checks
            // above.
            return new ManifestParse(
                ContractVerdict.Ok,
                new Manifest(
                    version!,
                    minecraft!,
                    neoforge!,
                    list,
                    tools,
                    keys,
                    skipped,
                    rb.Rows,
                    rb.Verdict,
                    rb.Total,
                    rb.Reason),
                "ok");
        }
    }

    /// <summary>Значение обязательного ключа — целое, логическое или строка; вещественное отвергается.</summary>
    private static bool TryKeyValue(JsonElement v, out ManifestKeyValue value)
    {
        value = default;
        // Examples: 42 and -7 become integers, true becomes a boolean and "fast" a string, while
        // 1.0, 9e18, 9223372036854775808 (outside long), null and arrays return false.
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                // Вещественная запись отвергается до TryGetInt64: 9e18 не должно стать целым.
                if (v.GetRawText().AsSpan().IndexOfAny(".eE") >= 0 || !v.TryGetInt64(out long n))
                {
                    return false;
                }
                value = ManifestKeyValue.Of(n);
                return true;
            case JsonValueKind.True:
            case JsonValueKind.False:
                value = ManifestKeyValue.Of(v.GetBoolean());
                return true;
            case JsonValueKind.String:
                // Length is counted in UTF-16 code units, so the 1024 cap applies to the .NET
                // string, not to encoded bytes.
                string? s = v.GetString();
                if (s is null || s.Length > MaxKeyText)
                {
                    return false;
                }
                value = ManifestKeyValue.Of(s);
                return true;
            default:
                return false;
        }
    }

    private static bool TrySize(JsonElement o, out long size)
    {
        // Size must be a JSON integer from 0 through MaxFileBytes: 0 and 2147483648 pass, while
        // -1, 1.5 and 2147483649 fail. The value -1 remains only when the field is missing or not
        // a number.
        size = -1;
        return o.TryGetProperty("size", out JsonElement e) &&
               e.ValueKind == JsonValueKind.Number &&
               e.TryGetInt64(out size) &&
               size >= 0 &&
               size <= MaxFileBytes;
    }

    private static string? Str(JsonElement o, string name)
    {
        // Returns null for a missing field and for any non-string kind, so callers treat a number
        // or null in a string field as absent.
        return o.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;
    }

    /// <summary>
    /// A refusal carries no manifest, only the Refused verdict and the reason text.
    /// </summary>
    private static ManifestParse Refuse(string why) =>
        new(ContractVerdict.Refused, null, why);
}
