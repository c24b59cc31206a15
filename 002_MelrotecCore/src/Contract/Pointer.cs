/*
 * Turns raw pointer bytes into a `Pointer` through ordered checks: size, JSON syntax, root object,
 * schema, version id, manifest path, digest, and finally the `min_launcher` gate. A schema other
 * than 1 or a failed gate yields `TooOld`. Every other failure yields `Refused`, and only a full
 * pass yields `Ok` with a pointer.
 */
using System.Text.Json;

namespace Melrotec.Core.Contract;

/// <summary>Исход разбора указателя.</summary>
public sealed record PointerParse(ContractVerdict Verdict, Pointer? Pointer, string? Reason);

/// <summary>
/// Указатель склада, не больше 65 536 байт.
/// </summary>
public sealed record Pointer(string Version, string ManifestPath, string ManifestSha256)
{
    /// <summary>
    /// The limit applies to the raw byte array before any parsing.
    /// </summary>
    public const int MaxBytes = 65536;

    /// <summary>
    /// The manifest path is built from the version, so a pointer is accepted only when its path
    /// names its own version.
    /// </summary>
    public static string ManifestPathFor(string version) => $"/pack/versions/{version}/manifest.json";

    /// <summary>
    /// Разбор указателя: лимит размера, схема 1, номер версии, путь и сумма манифеста по контракту,
    /// гейт min_launcher.
    /// </summary>
    public static PointerParse Parse(byte[] json, string ownVersion)
    {
        // Empty or oversized input is refused before `JsonDocument` is created.
        if (json is null || json.Length is 0 || json.Length > MaxBytes)
            return Refuse("указатель пустой или слишком большой");

        JsonDocument doc;
        // Only `JsonException` is caught here.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return Refuse("указатель — не JSON"); }

        // Parsed elements are valid only while the document lives, so every string is read inside
        // this block.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                return Refuse("указатель — не объект");

            // Не схема 1 — схема склада новее.
            if (!root.TryGetProperty("schema", out JsonElement sch)
                || sch.ValueKind is not JsonValueKind.Number || !sch.TryGetInt32(out int schema) || schema != 1)
                return new PointerParse(ContractVerdict.TooOld, null, "схема указателя не 1 — склад новее лаунчера");

            // The version is validated before it is put into the expected path.
            string? version = Str(root, "version");
            if (!VersionId.IsValid(version))
                return Refuse("номер версии в указателе не по контракту");

            string? manifest = Str(root, "manifest");
            // An exact ordinal comparison, where a missing or non-string `manifest` arrives as
            // null and fails.
            if (manifest != ManifestPathFor(version!))
                return Refuse("путь манифеста в указателе не той версии");

            string? sha = Str(root, "manifest_sha256");
            if (!VersionId.IsSha256(sha))
                return Refuse("сумма манифеста в указателе не по контракту");

            // The gate reads the same root and compares against the caller's `ownVersion`.
            if (MinLauncherGate.TooOld(root, ownVersion))
                return new PointerParse(ContractVerdict.TooOld, null, "min_launcher: лаунчер устарел");

            return new PointerParse(ContractVerdict.Ok, new Pointer(version!, manifest!, sha!), "ok");
        }
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;

    private static PointerParse Refuse(string why) => new(ContractVerdict.Refused, null, why);
}
