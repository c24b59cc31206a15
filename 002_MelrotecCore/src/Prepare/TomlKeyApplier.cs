using System.Text;
using Melrotec.Core.Contract;

namespace Melrotec.Core.Prepare;

/// <summary>What applying keys to one file gave: the per-key result and the new bytes, or null
/// when nothing has to be written.</summary>
public sealed record TomlApplyResult(KeyApplyResult Result, byte[]? NewBytes);

/// <summary>
/// Дописывает недостающие ключи в toml-файл, не трогая остальное: стоящий ключ (с любым
/// значением) остаётся как есть, отсутствующий дописывается в конец своей таблицы, а нет
/// таблицы — новой таблицей в конец файла. Файл, который не разбирается, не правится.
/// </summary>
public static class TomlKeyApplier
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static TomlApplyResult ApplyBytes(byte[]? bytes, List<ManifestKey> keys, string newline)
    {
        if (bytes is null)
        {
            var created = new StringBuilder();
            foreach (var group in keys.GroupBy(k => k.Section, StringComparer.Ordinal))
            {
                if (created.Length > 0) created.Append(newline);
                created.Append('[').Append(group.Key).Append(']').Append(newline);
                foreach (var k in group) created.Append(Line(k)).Append(newline);
            }
            var text = created.ToString();
            return new(new KeyApplyResult(text, keys.Select(k => new KeyResult(k, KeyOutcome.FileCreated)).ToList(), null),
                StrictUtf8.GetBytes(text));
        }

        var bom = bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF });
        string source;
        try { source = StrictUtf8.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0)); }
        catch (DecoderFallbackException) { return Refuse(keys, "файл не в UTF-8"); }

        var nl = source.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : source.Contains('\n') ? "\n" : newline;
        var lines = source.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        if (!Scan(lines, out var paths, out var tableEnds, out var why))
            return Refuse(keys, why!);

        var results = new List<KeyResult>();
        var appended = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var inserts = new Dictionary<int, List<string>>();
        foreach (var k in keys)
        {
            if (paths.Contains(k.Section + "." + k.Key))
            {
                results.Add(new KeyResult(k, KeyOutcome.Already));
            }
            else if (tableEnds.TryGetValue(k.Section, out var end))
            {
                (inserts.TryGetValue(end, out var at) ? at : inserts[end] = []).Add(Line(k));
                results.Add(new KeyResult(k, KeyOutcome.AddedToSection));
            }
            else
            {
                (appended.TryGetValue(k.Section, out var at) ? at : appended[k.Section] = []).Add(Line(k));
                results.Add(new KeyResult(k, KeyOutcome.SectionAdded));
            }
        }
        if (inserts.Count == 0 && appended.Count == 0)
            return new(new KeyApplyResult(null, results, null), null);

        // Inserted from the bottom up so earlier line numbers stay valid.
        foreach (var (index, added) in inserts.OrderByDescending(p => p.Key))
            lines.InsertRange(index, added);
        // A trailing newline leaves an empty last element; new tables go before it.
        var hadFinalNewline = lines.Count > 0 && lines[^1].Length == 0;
        if (hadFinalNewline) lines.RemoveAt(lines.Count - 1);
        foreach (var (section, added) in appended)
        {
            lines.Add(string.Empty);
            lines.Add("[" + section + "]");
            lines.AddRange(added);
        }
        lines.Add(string.Empty);
        var result = string.Join(nl, lines);
        var body = StrictUtf8.GetBytes(result);
        return new(new KeyApplyResult(result, results, null),
            bom ? [0xEF, 0xBB, 0xBF, .. body] : body);
    }

    /// <summary>True when one key's full name is another key's table (or lies above it): TOML
    /// can't hold a value and a table under one name.</summary>
    public static bool KeysConflict(List<ManifestKey> keys)
    {
        var full = keys.Select(k => (k.File.ToUpperInvariant(), k.Section + "." + k.Key)).ToHashSet();
        return keys.Any(k => full.Any(f => f.Item1 == k.File.ToUpperInvariant()
            && (k.Section == f.Item2 || k.Section.StartsWith(f.Item2 + ".", StringComparison.Ordinal))));
    }

    private static string Line(ManifestKey k) => k.Key + " = " + k.Value.Render();

    private static TomlApplyResult Refuse(List<ManifestKey> keys, string why) =>
        new(new KeyApplyResult(null, keys.Select(k => new KeyResult(k, KeyOutcome.ParseRefused)).ToList(), why), null);

    /// <summary>
    /// Reads the full dotted name of every key and, for each table, the line after its last key.
    /// Multi-line arrays and strings are skipped as values; a line that is none of key, table,
    /// comment or blank refuses the file.
    /// </summary>
    private static bool Scan(List<string> lines, out HashSet<string> paths, out Dictionary<string, int> tableEnds,
        out string? why)
    {
        paths = new HashSet<string>(StringComparer.Ordinal);
        tableEnds = new Dictionary<string, int>(StringComparer.Ordinal);
        why = null;
        var table = string.Empty;
        var depth = 0;
        var inMultiline = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (inMultiline)
            {
                inMultiline = CountOf(line, "\"\"\"") % 2 == 0 && CountOf(line, "'''") % 2 == 0;
                if (!inMultiline && depth == 0) tableEnds[table] = i + 1;
                continue;
            }
            if (depth > 0)
            {
                depth += Depth(line);
                if (depth == 0) tableEnds[table] = i + 1;
                continue;
            }
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("[[", StringComparison.Ordinal))
            {
                why = "в файле массив таблиц — такой файл не правим";
                return false;
            }
            if (line.StartsWith('['))
            {
                var close = line.IndexOf(']');
                if (close < 0) { why = "строка " + (i + 1) + " не разбирается"; return false; }
                table = Name(line[1..close]);
                if (!tableEnds.ContainsKey(table)) tableEnds[table] = i + 1;
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq <= 0) { why = "строка " + (i + 1) + " не разбирается"; return false; }
            var key = Name(line[..eq]);
            paths.Add(table.Length == 0 ? key : table + "." + key);
            var value = line[(eq + 1)..].Trim();
            if (CountOf(value, "\"\"\"") % 2 == 1 || CountOf(value, "'''") % 2 == 1) inMultiline = true;
            else depth = Depth(value);
            if (!inMultiline && depth == 0) tableEnds[table] = i + 1;
        }
        if (depth != 0 || inMultiline) { why = "незакрытое значение в конце файла"; return false; }
        return true;
    }

    /// <summary>A dotted name with its quotes and spaces taken off each part.</summary>
    private static string Name(string raw) =>
        string.Join('.', raw.Split('.').Select(p => p.Trim().Trim('"', '\'')));

    private static int CountOf(string s, string what) =>
        (s.Length - s.Replace(what, string.Empty, StringComparison.Ordinal).Length) / what.Length;

    /// <summary>Open minus closed brackets outside strings and comments.</summary>
    private static int Depth(string s)
    {
        var depth = 0;
        char? quote = null;
        foreach (var c in s)
        {
            if (quote is not null) { if (c == quote) quote = null; continue; }
            if (c is '"' or '\'') quote = c;
            else if (c == '#') break;
            else if (c is '[' or '{') depth++;
            else if (c is ']' or '}') depth--;
        }
        return depth;
    }
}
