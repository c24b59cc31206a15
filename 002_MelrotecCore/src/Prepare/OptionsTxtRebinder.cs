using Melrotec.Core.Contract;

using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Melrotec.Core.Prepare;

/// <summary>
/// Адресная правка <c>options.txt</c>: переставляются только строки
/// кнопок из манифеста, всё остальное — байт в байт.
/// </summary>
/// <remarks>
/// Своя, а не <see cref="CfgTextPatcher"/>: у options.txt нет секций,
/// колонок и кавычек. Претензия на владение — ровно имя ключа
/// (<c>key_</c>); значение переписывается, только если в нём стоит одно
/// из ожидаемых старых.
/// </remarks>
public static class OptionsTxtRebinder
{
    /// <summary>Потолок размера файла. options.txt — ~7 КиБ.</summary>
    public const long MaxBytes = 1L * 1024 * 1024;

    /// <summary>Метка порядка байтов UTF-8.</summary>
    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// Чисто: текст → текст. Ни диска, ни клиента не видит.
    /// <paramref name="marked"/> — перебинды, уже применённые по состоянию
    /// подготовки: файл для них не проверяется, они сразу считаются
    /// сделанными.
    /// </summary>
    public static RebindApplyResult Apply(
        byte[]? bytes,
        IReadOnlyList<ManifestRebind> rebinds,
        IReadOnlySet<string> marked
    )
    {
        if (rebinds.Count == 0)
        {
            return new(null, [], RebindVerdict.None, null);
        }

        Dictionary<string, RebindOutcome> outcome = new(StringComparer.Ordinal);
        List<ManifestRebind> pending = [];
        foreach (ManifestRebind r in rebinds)
        {
            if (marked.Contains(r.Id))
            {
                outcome[r.Id] = RebindOutcome.Already;
            }
            else
            {
                pending.Add(r);
            }
        }

        // Нечего — файла нет, файл пуст или всё уже наше. Тогда мы его и
        // не видим: ни записи, ни чтения, ни решения этой страницы.
        if (pending.Count == 0)
        {
            // Returns before the null check so a missing file with every rebind marked still
            // reports Already, not Fresh.
            return Ok(null, rebinds, outcome);
        }
        if (bytes is null)
        {
            foreach (ManifestRebind r in pending)
            {
                outcome[r.Id] = RebindOutcome.Fresh;
            }
            return Ok(null, rebinds, outcome);
        }
        // An empty file is refused rather than treated like a missing one, since there is no line
        // to rebind and no way to tell it from a truncated write.
        if (bytes.Length == 0 || bytes.Length > MaxBytes)
        {
            return Refuse($"файл настроек пустой или больше {MaxBytes / 1024 / 1024} МиБ");
        }

        // The BOM is cut off before decoding so it never becomes part of the first line's key
        // name.
        bool bom = bytes.AsSpan().StartsWith(Bom);
        string text;
        try
        {
            // Строгий декодер: битые байты не заменяются на U+FFFD, иначе
            // запись молча испортила бы файл игры.
            text = new UTF8Encoding(false, true).GetString(bytes, bom ? Bom.Length : 0, bytes.Length - (bom ? Bom.Length : 0));
        }
        catch (DecoderFallbackException)
        {
            return Refuse("файл настроек не в UTF-8");
        }

        List<Line> lines = Split(text);

        // Ровно ОДНА строка у каждого ключа, иначе нам неясно, чья она: и
        // переставлять обе, и выбирать одну означает гадать, а файл
        // задевать мы обязаны либо так, либо никак.
        Dictionary<string, int> at = new(StringComparer.Ordinal);
        // Only keys of still-pending rebinds are checked for duplicates; a repeated line of any
        // other key is left alone and passes unchanged.
        HashSet<string> keys = new(pending.Select(r => r.Key), StringComparer.Ordinal);
        for (int i = 0; i < lines.Count; i++)
        {
            // TryAdd fails on the second line with the same key, so the whole file is refused
            // rather than guessing which of the two lines to rewrite.
            if (TryKey(lines[i].Body, out string key, out _) && keys.Contains(key) && !at.TryAdd(key, i))
            {
                return Refuse("строка одного из ключей таблицы повторена");
            }
        }

        // Каждому ключу — вердикт по текущему значению: уже новое, одно из
        // ожидаемых старых или личное игрока.
        List<ManifestRebind> changes = [];
        foreach (ManifestRebind r in pending)
        {
            if (!at.TryGetValue(r.Key, out int i))
            {
                outcome[r.Id] = RebindOutcome.Absent;
            }
            else if (TryKey(lines[i].Body, out _, out string value) && string.Equals(value, r.To, StringComparison.Ordinal))
            {
                outcome[r.Id] = RebindOutcome.AlreadyNew;
            }
            else if (r.From.Contains(value, StringComparer.Ordinal))
            {
                changes.Add(r);
            }
            else
            {
                outcome[r.Id] = RebindOutcome.Personal;
            }
        }

        // Текущие значения всех кнопок файла: по ним ищем столкновения.
        Dictionary<int, string> now = [];
        for (int i = 0; i < lines.Count; i++)
        {
            if (TryKey(lines[i].Body, out _, out string value))
            {
                now[i] = value;
            }
        }

        // Правка, после которой на одну клавишу легли бы две кнопки,
        // отбрасывается как занятая; повторяем, пока столкновения не
        // исчезнут. Неназначенная клавиша столкновением не считается.
        while (changes.Count > 0)
        {
            // Each round recomputes from the original values plus the surviving changes, so
            // dropping one change can free a key that another change then keeps.
            Dictionary<int, string> after = new(now);
            foreach (ManifestRebind r in changes)
            {
                after[at[r.Key]] = r.To;
            }
            Dictionary<string, int> count = new(StringComparer.Ordinal);
            foreach (string v in after.Values)
            {
                count[v] = count.TryGetValue(v, out int n) ? n + 1 : 1;
            }

            // Two buttons already sharing a key in the file also count, so a change whose target
            // is already doubled is marked busy even if it adds no new clash.
            List<ManifestRebind> busy = changes.Where(r => r.To != ManifestRebind.KeyUnknown && count[r.To] >= 2).ToList();
            if (busy.Count == 0)
            {
                break;
            }
            // Dropping is monotonic: every round removes at least one change or breaks, so the
            // loop ends after at most changes.Count rounds.
            foreach (ManifestRebind r in busy)
            {
                outcome[r.Id] = RebindOutcome.Busy;
                changes.Remove(r);
            }
        }

        if (changes.Count == 0)
        {
            return Ok(null, rebinds, outcome);
        }

        Dictionary<int, ManifestRebind> edit = [];
        foreach (ManifestRebind r in changes)
        {
            outcome[r.Id] = RebindOutcome.Changed;
            edit[at[r.Key]] = r;
        }

        // Сборка: всё, чего правка не коснулась, уходит байт в байт.
        StringBuilder sb = new(text.Length + 64);
        List<Line> made = new(lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            // Only the value is replaced; the line keeps its own separator, so CRLF, LF, CR or a
            // missing final newline survive as they were.
            Line line = edit.TryGetValue(i, out ManifestRebind? r)
                ? new($"{r.Key}:{r.To}", lines[i].Eol)
                : lines[i];
            made.Add(line);
            sb.Append(line.Body).Append(line.Eol);
        }
        byte[] output = new UTF8Encoding(false).GetBytes(sb.ToString());
        if (bom)
        {
            // The BOM is restored only when the input had one; a file without it gets none added.
            output = [.. Bom, .. output];
        }

        // Самопроверка: собранные байты разбираются обратно и сверяются
        // со строками сборки.
        List<Line> reread = Split(new UTF8Encoding(false, true).GetString(output, bom ? Bom.Length : 0, output.Length - (bom ? Bom.Length : 0)));
        // Comparing parsed lines rather than bytes catches a new value containing a line break,
        // which would split into extra lines and change the count.
        if (reread.Count != made.Count || !reread.SequenceEqual(made))
        {
            return Refuse("самопроверка правки не сошлась");
        }

        return Ok(output, rebinds, outcome);
    }

    /// <summary>
    /// Строка целиком: без хвоста разделителя сборка байт в байт мертва.
    /// </summary>
    private readonly record struct Line(string Body, string Eol);

    /// <summary>По строкам, каждая вместе со своим разделителем.</summary>
    private static List<Line> Split(string text)
    {
        List<Line> lines = [];
        int start = 0;
        for (int i = 0; i < text.Length;)
        {
            switch (text[i])
            {
                case '\n':
                    lines.Add(new(text[start..i], "\n"));
                    i++;
                    start = i;
                    break;
                // CR followed by LF is one separator; checking i + 1 first keeps a lone CR at the
                // end of text from reading past the string.
                case '\r' when i + 1 < text.Length && text[i + 1] == '\n':
                    lines.Add(new(text[start..i], "\r\n"));
                    i += 2;
                    start = i;
                    break;
                case '\r':
                    lines.Add(new(text[start..i], "\r"));
                    i++;
                    start = i;
                    break;
                default:
                    i++;
                    break;
            }
        }
        // Text with no trailing separator yields a last line with empty Eol, so the rebuild does
        // not append a newline that was never there.
        if (start < text.Length)
        {
            lines.Add(new(text[start..], ""));
        }
        return lines;
    }

    /// <summary>
    /// <paramref name="body"/> по первому двоеточию — как и
    /// <c>Options.load()</c> на стороне игры, чтобы понимать их буква в
    /// букву: значение у кнопок самое простое, но claim не терпит «почти».
    /// </summary>
    private static bool TryKey(string body, [NotNullWhen(true)] out string name, out string value)
    {
        name = value = string.Empty;
        if (!body.StartsWith("key_", StringComparison.Ordinal))
        {
            return false;
        }
        // Only the first colon splits, so a value like "a:b" stays "a:b" intact.
        int at = body.IndexOf(':');
        if (at < 0)
        {
            return false;
        }
        name = body[..at];
        value = body[(at + 1)..];
        return true;
    }

    /// <summary>Успех: строка исхода на каждый перебинд манифеста.</summary>
    private static RebindApplyResult Ok(
        byte[]? bytes,
        IReadOnlyList<ManifestRebind> rebinds,
        Dictionary<string, RebindOutcome> outcome
    )
    {
        // outcome must hold every rebind Id by now; a rebind left without a verdict would throw
        // KeyNotFoundException here.
        return new(bytes, rebinds.Select(r => new RebindOutcomeRow(r.Id, outcome[r.Id])).ToList(), RebindVerdict.Ok, null);
    }

    /// <summary>Отказ: файл не трогается, причина уходит наверх.</summary>
    private static RebindApplyResult Refuse(string why)
    {
        return new(null, [], RebindVerdict.Refused, why);
    }
}
