/*
 * Checks a JSON `rebinds` array against a strict contract and returns a `RebindsParse` that either
 * holds every row or refuses the whole table. `ParseArray` handles the top level: an absent
 * property or an empty array gives `None`, a non-array or an oversized array gives `Refused`.
 * Otherwise `ParseRows` checks each entry against the field set, the grammars and the limits.
 * Three sets shared across the loop enforce uniqueness between rows. The first violation stops
 * parsing and returns an empty row list, the total and a message naming the 1-based entry.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melrotec.Core.Contract;

/// <summary>Запись таблицы переносов.</summary>
public sealed partial record ManifestRebind(string Id, string Key, IReadOnlyList<string> From, string To, string Reason)
{
    /// <summary>
    /// Only these five names are accepted in a row, and the array length is also the required field
    /// count.
    /// </summary>
    private static readonly string[] FieldNames = ["id", "key", "from", "to", "reason"];

    /// <summary>
    /// `MaxValueLength` applies to each `from` element and to `to`, and `MaxRebinds` is checked
    /// before any row is read.
    /// </summary>
    public const int MaxRebinds = 128, MaxFrom = 8, MaxIdLength = 64, MaxKeyLength = 128, MaxValueLength = 64, MaxReasonLength = 256;

    /// <summary>«Запись удалена пользователем» — в from запрещена, в to допустима.</summary>
    public const string KeyUnknown = "key.keyboard.unknown";

    /// <summary>
    /// Accepts, for example, "12-foo" or "105.3-left-hand": 2–4 digits, an optional dot with 1–2
    /// digits, then hyphen-joined lowercase segments. `\z` rejects a trailing newline.
    /// </summary>
    [GeneratedRegex("^[0-9]{2,4}(\\.[0-9]{1,2})?-[a-z0-9]+(-[a-z0-9]+)*\\z", RegexOptions.CultureInvariant)]
    public static partial Regex IdRegex();

    /// <summary>
    /// After the literal prefix `key_`, only ASCII letters, digits, underscores and dots may
    /// follow.
    /// </summary>
    [GeneratedRegex("^key_[A-Za-z0-9_.]+\\z", RegexOptions.CultureInvariant)]
    public static partial Regex KeyRegex();

    /// <summary>
    /// For example, "key.mouse.left" or "key.keyboard.left.shift:CONTROL", where the optional
    /// suffix is one of three modifiers.
    /// </summary>
    [GeneratedRegex("^key\\.(keyboard|mouse)\\.[a-z0-9]+(\\.[a-z0-9]+)*(:(SHIFT|CONTROL|ALT))?\\z", RegexOptions.CultureInvariant)]
    public static partial Regex ValueRegex();

    /// <summary>Регистронезависимый контроль всего reason.</summary>
    [GeneratedRegex("(?i)modrinth|forgecdn|curseforge|https?:", RegexOptions.CultureInvariant)]
    public static partial Regex ExternalRegex();

    /// <summary>Поиск внешних слов по копии текста, в которой İ и ı сведены к i, а ſ — к s;
    /// остальные символы остаются как есть.</summary>
    public static bool HasExternalWord(string text)
    {
        // Each replacement swaps one char for one char, so the copy keeps the input length and can
        // be filled index by index.
        string folded = string.Create(text.Length, text, static (span, src) =>
        {
            for (int k = 0; k < src.Length; k++)
            {
                char c = src[k];
                span[k] = c switch { 'İ' => 'i', 'ı' => 'i', 'ſ' => 's', _ => c };
            }
        });
        // The regex runs on the folded copy, so "ſ" inside a word is searched as "s".
        return ExternalRegex().IsMatch(folded);
    }

    /// <summary>
    /// Фатальные нарушения: лимит 128 записей;
    /// id/key по грамматике; value по 64; from 1–8 без повторов; to вне from; уникальны id, key
    /// и to среди записей; незнакомые поля запрещены; «не назначена» в from запрещена.
    /// reason — строка 1–256 символов без управляющих символов и без внешних слов.
    /// Любое нарушение = rebinds:refused.
    /// </summary>
    public static RebindsParse ParseArray(JsonElement root)
    {
        // A root that is not an object, or has no `rebinds`, is not an error and yields `None`
        // with no rows and a total of 0.
        if (root.ValueKind is not JsonValueKind.Object || !root.TryGetProperty("rebinds", out JsonElement arr))
            return new RebindsParse(RebindsVerdict.None, [], 0, null);

        // The property exists but has the wrong kind, so the result is refused with a total of 0.
        if (arr.ValueKind is not JsonValueKind.Array)
            return Refuse(0, "поле rebinds — не массив");

        int total = arr.GetArrayLength();
        // The reported total is capped at 129 rather than the real count, so an array of 500
        // entries reports 129.
        if (total > MaxRebinds)
            return Refuse(MaxRebinds + 1, $"записей больше {MaxRebinds}");
        // An empty array is treated like an absent one.
        if (total == 0)
            return new RebindsParse(RebindsVerdict.None, [], 0, null);

        // An `InvalidOperationException` raised while rows are read turns into a refusal of the
        // whole table.
        try { return ParseRows(arr, total); }
        catch (InvalidOperationException) { return Refuse(total, "строка в таблице переносов — не UTF-16"); }
    }

    private static RebindsParse ParseRows(JsonElement arr, int total)
    {
        // The three sets persist across all entries and compare ordinally, so ids that differ only
        // in case are distinct.
        List<ManifestRebind> rows = [];
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var targets = new HashSet<string>(StringComparer.Ordinal);
        int n = 0;

        foreach (JsonElement item in arr.EnumerateArray())
        {
            // `n` starts at 1, so messages number entries the way a reader counts them.
            n++;
            string where = $"запись №{n}: ";

            if (item.ValueKind is not JsonValueKind.Object)
                return Refuse(total, $"{where}не объект");

            // `seen` catches repeated property names inside one object. Since unknown names are
            // rejected first, a count of five means all fields are present.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty p in item.EnumerateObject())
            {
                if (!seen.Add(p.Name))
                    return Refuse(total, $"{where}поле повторено");
                if (Array.IndexOf(FieldNames, p.Name) < 0) // внешнее поле
                    return Refuse(total, $"{where}незнакомое поле");
            }

            if (seen.Count != FieldNames.Length)
                return Refuse(total, $"{where}нет одного из пяти полей");

            // `Str` returns null for a non-string value, so a wrong type fails like a missing
            // field.
            string? id = Str(item, "id");
            if (id is null || id.Length > MaxIdLength || !IdRegex().IsMatch(id))
                return Refuse(total, $"{where}поле id вне грамматики");

            string? key = Str(item, "key");
            if (key is null || key.Length > MaxKeyLength || !KeyRegex().IsMatch(key))
                return Refuse(total, $"{where}поле key вне грамматики");

            string? reason = Str(item, "reason");
            // `reason` must be 1–256 UTF-16 units. Any surrogate is refused, so characters outside
            // the BMP fail, and so do control characters and external words.
            if (reason is null || reason.Length is 0 or > MaxReasonLength
                || reason.Any(static (c) => char.IsControl(c) || char.IsSurrogate(c))
                || HasExternalWord(reason))
                return Refuse(total, $"{where}поле reason вне грамматики");

            JsonElement fromEl = item.GetProperty("from");
            if (fromEl.ValueKind is not JsonValueKind.Array || fromEl.GetArrayLength() is 0 or > MaxFrom)
                return Refuse(total, $"{where}поле from — не список из 1…{MaxFrom} значений");

            var from = new List<string>(fromEl.GetArrayLength());
            foreach (JsonElement v in fromEl.EnumerateArray())
            {
                // A non-string element becomes null and fails `IsValue`.
                string? s = v.ValueKind is JsonValueKind.String ? v.GetString() : null;
                if (!IsValue(s))
                    return Refuse(total, $"{where}значение from вне грамматики");
                if (from.Contains(s!, StringComparer.Ordinal))
                    return Refuse(total, $"{where}повтор в from");
                // The unknown key is refused in `from` both bare and with a modifier suffix.
                if (s == KeyUnknown || s!.StartsWith("key.keyboard.unknown:", StringComparison.Ordinal))
                    return Refuse(total, $"{where}в from — «клавиша не назначена» (D-06)");
                from.Add(s!);
            }

            string? to = Str(item, "to");
            if (!IsValue(to))
                return Refuse(total, $"{where}поле to вне грамматики");
            // `to` may be the bare unknown key, but not the unknown key with a modifier.
            if (to!.StartsWith("key.keyboard.unknown:", StringComparison.Ordinal))
                return Refuse(total, $"{where}to — «не назначена» с модификатором (D-02)");
            if (from.Contains(to, StringComparer.Ordinal))
                return Refuse(total, $"{where}to входит в from");

            // Uniqueness is recorded only after the row passes every local check, in the order id,
            // then key, then `to`.
            if (!ids.Add(id!))
                return Refuse(total, $"{where}повтор id");
            if (!keys.Add(key!))
                return Refuse(total, $"{where}повтор key");
            // The bare unknown key may repeat as `to`. Two rows targeting "key.mouse.left" are
            // refused at the second.
            if (to != KeyUnknown && !targets.Add(to!))
                return Refuse(total, $"{where}одинаковый to у двух записей (D-08)");

            rows.Add(new ManifestRebind(id!, key!, from, to, reason!));
        }

        // Reaching here means every entry passed, so `total` equals `rows.Count`.
        return new RebindsParse(RebindsVerdict.Ok, rows, total, null);
    }

    /// <summary>
    /// The length limit is checked before the regex.
    /// </summary>
    private static bool IsValue(string? s) => s is not null && s.Length <= MaxValueLength && ValueRegex().IsMatch(s);

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A refusal always carries an empty row list and the caller's total.
    /// </summary>
    private static RebindsParse Refuse(int total, string why) => new(RebindsVerdict.Refused, [], total, why);
}
