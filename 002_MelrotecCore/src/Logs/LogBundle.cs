using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Melrotec.Core.Log;

namespace Melrotec.Core.Logs;

/// <summary>Чистое ядро сбора логов. <see cref="Build"/> возвращает байты ZIP-посылки.
/// Логи читаются как UTF-8, hs_err — в ANSI-кодовой странице.</summary>
public static partial class LogBundle
{
    public const string BundleName = "bundle.txt";

    /// <summary>
    /// Reasons appear verbatim in bundle.txt and are checked for secrets along with it.
    /// </summary>
    public const string ReasonToken = "нашлась форма токена — не едет";
    public const string ReasonSize = "посылка вышла больше предела — не едет";
    public const string ReasonUnreadable = "файл не прочитался";

    /// <summary>Строка never_sent в bundle.txt — что в посылку не берётся никогда.</summary>
    public const string NeverSent = "*.log.gz, logs\\kubejs\\*, tmp\\* (кроме hs_err), telemetry\\";

    private const string CutHead = "[… начало обрезано …]";
    private const string CutTail = "[… конец обрезан …]";

    /// <summary>Форма токена — не его значение (оно стёрто).</summary>
    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{10,}\.", RegexOptions.CultureInvariant)]
    private static partial Regex JwtProbe();

    /// <summary>
    /// The (?!\*\*\*) lookahead lets a masked argument like --accessToken *** through while still
    /// catching a real value, whether it follows a space or an equals sign.
    /// </summary>
    [GeneratedRegex(@"--(?:accessToken|clientToken)(?:\s+|=)(?!\*\*\*)\S", RegexOptions.CultureInvariant)]
    private static partial Regex ArgProbe();

    [GeneratedRegex(@"(?i)bearer\s+[""']?(?!\*\*\*)[^\s""']", RegexOptions.CultureInvariant)]
    private static partial Regex BearerProbe();

    /// <summary>Кодовая страница дефолтной культуры. На Windows — ANSICodePage (для русского
    /// Windows 1251). Регистрирует провайдер — без него GetEncoding
    /// кидает NotSupportedException. Не выходит — Latin1: побайтная идентичность, мусор
    /// в bundle.txt, никаких ошибок.</summary>
    public static Encoding AnsiEncoding()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int page = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            // 0 means the culture has no ANSI page, and 65001 is UTF-8. Both fall back to Latin1
            // below.
            if (page > 0 && page != 65001)
                return Encoding.GetEncoding(page);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            // нет страницы в этой сборке — ниже Latin1
        }
        return Encoding.Latin1;
    }

    /// <summary>Литеральный сигнал: встречается ли токен или живёт в тексте форма токена.</summary>
    public static bool HasSecret(string text, string? currentToken) =>
        (currentToken is not null && currentToken.Length >= 8 &&
         text.Contains(currentToken, StringComparison.Ordinal))
        || JwtProbe().IsMatch(text) || ArgProbe().IsMatch(text) || BearerProbe().IsMatch(text);

    /// <summary>Имена файлов, которые возьмёт <see cref="Build"/>, плюс bundle.txt.</summary>
    public static IReadOnlyList<string> Preview(string root, DateTimeOffset now, LogBundleLimits? limits = null)
    {
        var names = Candidates(root, now, limits ?? LogBundleLimits.Default).Select(c => c.Name).ToList();
        names.Add(BundleName);
        return names;
    }

    /// <summary>SecretRedactor + пределы + bundle.txt. <see cref="LogBundleStatus.Unsafe"/> — НЕ собирать.
    /// ansi — только для тестов: дефолт вычисляется по машине.</summary>
    public static LogBundleResult Build(LogBundleInput input, LogBundleLimits? limits = null, Encoding? ansi = null)
    {
        var lim = limits ?? LogBundleLimits.Default;
        Encoding encoding = ansi ?? AnsiEncoding();
        var entries = new List<Entry>();
        var dropped = new List<LogBundleDrop>();

        // Unsafe отдаёт выкинутое ДО самого Unsafe: выкинутое — наблюдение, не тайна.
        LogBundleResult Unsafe() => new(LogBundleStatus.Unsafe, null, [], dropped.ToArray());

        foreach (Candidate c in Candidates(input.Root, input.Now, lim))
        {
            // A null Consented means every candidate is allowed. Otherwise names must match
            // exactly, case-sensitive.
            if (input.Consented is { } allowed && !allowed.Contains(c.Name, StringComparer.Ordinal))
                continue;

            string? raw = Read(c, lim, encoding);
            if (raw is null)
            {
                // unreadable: для лога лаунчера — Unsafe; для остальных — выкинутое с причиной.
                if (c.Kind == Kind.LauncherLog) return Unsafe();
                dropped.Add(new LogBundleDrop(c.Name, ReasonUnreadable));
                continue;
            }
            // The check runs on redacted text. The probes skip values that already start with ***,
            // so masked tokens pass and only what the redactor missed blocks the file.
            string redactedRaw = SecretRedactor.Redact(raw);
            if (HasSecret(redactedRaw, input.CurrentToken))
            {
                // Лог лаунчера с формой токена после SecretRedactor — посылка не собирается.
                if (c.Kind == Kind.LauncherLog) return Unsafe();
                dropped.Add(new LogBundleDrop(c.Name, ReasonToken));
                continue;
            }
            entries.Add(new Entry(c.Name, c.Kind, redactedRaw));
        }

        // Цикл ужатия: <=64 шага, каждый шаг выкидывает или обрезает одного кандидата.
        for (int step = 0; step < 64; step++)
        {
            // bundle.txt is rebuilt and checked on every step because the file list and drop list
            // change as entries are cut or removed.
            string bundleText = BundleText(input, entries, dropped);
            if (HasSecret(bundleText, input.CurrentToken))
                return Unsafe();

            byte[] zipBytes = Zip(entries, bundleText, input.Now);
            if (zipBytes.Length <= lim.MaxZipBytes)
            {
                // Страховочный декомпресс и повторная проверка.
                if (!ZipIsClean(zipBytes, input.CurrentToken))
                    return Unsafe();
                // The names follow the zip order: files first, then bundle.txt.
                string[] names = entries.Select(e => e.Name).Append(BundleName).ToArray();
                return new(LogBundleStatus.Ok, zipBytes, names, dropped.ToArray());
            }

            if (!Shrink(entries, dropped))
                return Unsafe();   // ужимать больше нечего
        }

        return Unsafe();          // 64 итерации прошли — посылка в предел не уложилась
    }

    /// <summary>Один шаг ужатия: выкинуть или обрезать одного кандидата по приоритету.</summary>
    private static bool Shrink(List<Entry> entries, List<LogBundleDrop> dropped)
    {
        // (1) Debug: целиком.
        Entry? debug = entries.FirstOrDefault(e => e.Kind == Kind.Debug);
        if (debug is not null)
        {
            // Remove matches by reference, which is fine here since Entry is a class without value
            // equality.
            entries.Remove(debug);
            dropped.Add(new LogBundleDrop(debug.Name, ReasonSize));
            return true;
        }
        // (2) Latest: больше 64 KiB симв. — оставить половину хвоста, иначе выкинуть.
        Entry? latest = entries.FirstOrDefault(e => e.Kind == Kind.Latest);
        if (latest is not null)
        {
            if (latest.Text.Length > 65536)
            {
                // Halving repeats while the text is over 65536 chars. For example, 200000 goes to
                // about 100000, then about 50000, and the next step drops the file as too big.
                latest.Text = KeepTail(latest.Text, latest.Text.Length / 2);
                return true;
            }
            entries.Remove(latest);
            dropped.Add(new LogBundleDrop(latest.Name, ReasonSize));
            return true;
        }
        // (3) Остальные именованные файлы.
        foreach (Kind k in new[] { Kind.Crash, Kind.HsErr, Kind.Report })
        {
            Entry? e = entries.FirstOrDefault(x => x.Kind == k);
            if (e is not null)
            {
                entries.Remove(e);
                dropped.Add(new LogBundleDrop(e.Name, ReasonSize));
                return true;
            }
        }
        // (4) launcher-YYYYMMDD.log: самый длинный из тех, что больше 4096 симв., — половина хвоста.
        IEnumerable<Entry> launchers = entries.Where(e => e.Kind == Kind.LauncherLog);
        // Of several launcher logs, the longest one over 4096 chars is halved first. For example,
        // 10000 and 6000 become about 5000 and 6000, so the 6000 one is next.
        Entry? last = (from e in launchers where e.Text.Length > 4096 orderby e.Text.Length descending select e).FirstOrDefault();
        if (last is not null)
        {
            last.Text = KeepTail(last.Text, last.Text.Length / 2);
            return true;
        }
        // Nothing left to drop and every launcher log is at most 4096 chars, so Build gives up
        // with Unsafe.
        return false;
    }

    /// <summary>Кандидаты в посылку по известным путям под корнем.</summary>
    private static List<Candidate> Candidates(string root, DateTimeOffset now, LogBundleLimits lim)
    {
        string logs = Path.Combine(root, "logs");
        string inst = Path.Combine(root, "instance");
        var list = new List<Candidate>();

        // launcher-YYYYMMDD.log за последние LauncherDays дней, старые первыми.
        for (int back = lim.LauncherDays - 1; back >= 0; back--)
        {
            string name = "launcher-" + now.AddDays(-back).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
            string path = Path.Combine(logs, name);
            if (File.Exists(path)) list.Add(new(name, path, Kind.LauncherLog));
        }

        AddIf(list, Path.Combine(logs, "last-run.txt"), Kind.Report);
        AddIf(list, Newest(new[] { logs }, "sync-*.txt"), Kind.Report);
        AddIf(list, Path.Combine(logs, "game-exit.txt"), Kind.Report);
        AddIf(list, Path.Combine(inst, "logs", "latest.log"), Kind.Latest);
        AddIf(list, Path.Combine(inst, "logs", "debug.log"), Kind.Debug);
        AddIf(list, Newest(new[] { Path.Combine(inst, "crash-reports") }, "crash-*.txt"), Kind.Crash);
        AddIf(list, Newest(new[] { logs, inst, Path.Combine(root, "tmp") }, "hs_err_pid*.log"), Kind.HsErr);
        return list;
    }

    private static void AddIf(List<Candidate> list, string? path, Kind kind)
    {
        if (path is not null && File.Exists(path)) list.Add(new(Path.GetFileName(path), path, kind));
    }

    private static string? Newest(string[] dirs, string pattern)
    {
        string? best = null;
        DateTime bestWhen = DateTime.MinValue;
        foreach (string dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string p in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                {
                    DateTime w = File.GetLastWriteTimeUtc(p);
                    // Only a strictly newer write time wins. On a tie, the file found first wins,
                    // so the order of dirs decides.
                    if (best is null || w > bestWhen) { best = p; bestWhen = w; }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        return best;
    }

    /// <summary>Читает не больше предела байт: логи лаунчера, latest и debug — с конца, остальные — с начала.
    /// Резка по строке — после декодирования. hs_err читается в ANSI, остальное — UTF-8.</summary>
    private static string? Read(Candidate c, LogBundleLimits lim, Encoding hsEnc)
    {
        var (limit, fromEnd) = c.Kind switch
        {
            Kind.LauncherLog => (lim.LauncherLogMaxBytes, true),
            Kind.Latest => (lim.LatestTailBytes, true),
            Kind.Debug => (lim.DebugTailBytes, true),
            Kind.Crash => (lim.CrashMaxBytes, false),
            Kind.HsErr => (lim.HsErrMaxBytes, false),
            _ => (lim.SmallMaxBytes, false),
        };

        try
        {
            // Sharing ReadWrite and Delete lets this read logs that the launcher or game still
            // hold open.
            using var stream = new FileStream(c.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long len = stream.Length;
            bool truncated = len > limit;
            int want = (int)Math.Min(len, limit);
            // Tail kinds start want bytes before the end. Head kinds read from offset 0.
            if (truncated && fromEnd) stream.Seek(len - want, SeekOrigin.Begin);

            byte[] raw = new byte[want];
            int off = 0;
            // Read may return fewer bytes than asked. A file that shrinks under a shared open ends
            // the loop early, and only off bytes are decoded.
            while (off < want)
            {
                int n = stream.Read(raw, off, want - off);
                if (n == 0) break;
                off += n;
            }

            // Invalid UTF-8 bytes decode to replacement characters instead of throwing.
            Encoding enc = c.Kind == Kind.HsErr ? hsEnc : new UTF8Encoding(false, throwOnInvalidBytes: false);
            string text = enc.GetString(raw, 0, off);
            if (!truncated) return text;
            // Seeking from the end usually lands mid-line or mid UTF-8 sequence. KeepTail with the
            // full length starts at index 0, so it drops everything up to the first newline, which
            // is that broken first line. A head cut instead drops the partial last line.
            return fromEnd ? KeepTail(text, text.Length) : KeepHead(text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>chars >= 0. Оставляет не больше chars последних символов с целой первой строкой и маркером.</summary>
    private static string KeepTail(string text, int chars)
    {
        int start = Math.Max(0, text.Length - chars);
        // With no newline after start, nothing survives but the marker. A tail of one long line
        // becomes just CutHead.
        int nl = text.IndexOf('\n', start);
        string rest = nl < 0 ? string.Empty : text[(nl + 1)..];
        return CutHead + "\n" + rest;
    }

    private static string KeepHead(string text)
    {
        int last = text.LastIndexOf('\n');
        // With no newline at all, the whole head is dropped and only CutTail remains.
        string kept = last < 0 ? string.Empty : text[..(last + 1)];
        return kept + CutTail + "\n";
    }

    /// <summary>Текст bundle.txt: версия, время, память, список файлов и выкинутого.</summary>
    private static string BundleText(LogBundleInput input, List<Entry> entries, List<LogBundleDrop> dropped)
    {
        var sb = new StringBuilder();
        sb.Append("Посылка логов Melrotec для Ивана\n");
        sb.Append("launcher=").Append(input.LauncherVersion).Append('\n');
        sb.Append("created_utc=").Append(input.Now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("ram_gb=").Append(input.RamGb?.ToString(CultureInfo.InvariantCulture) ?? "unknown").Append('\n');
        sb.Append("xmx_mb=").Append(input.XmxMb ?? "unknown").Append('\n');

        sb.Append("files:\n");
        foreach (Entry e in entries)
            sb.Append("  ").Append(e.Name).Append(' ')
                .Append(Encoding.UTF8.GetByteCount(e.Text).ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("dropped:\n");
        foreach (LogBundleDrop d in dropped)
            sb.Append("  ").Append(d.Name).Append(" — ").Append(d.Reason).Append('\n');

        sb.Append("never_sent: ").Append(NeverSent).Append('\n');
        return sb.ToString();
    }

    private static byte[] Zip(List<Entry> entries, string bundleText, DateTimeOffset now)
    {
        // Файлы, затем bundle.txt; mtime всех записей — now.
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposal writes the central
        // directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // bundle.txt is always written last, after the log files.
            foreach ((string name, string text) in entries.Select(e => (e.Name, e.Text)).Append((BundleName, bundleText)))
            {
                ZipArchiveEntry ze = archive.CreateEntry(name, CompressionLevel.Optimal);
                // Every entry gets the same timestamp, now, whatever the file's own mtime was.
                ze.LastWriteTime = now;
                using Stream s = ze.Open(); byte[] data = new UTF8Encoding(false).GetBytes(text);
                s.Write(data, 0, data.Length);
            }
        }
        return ms.ToArray();
    }

    /// <summary>Страховка: архив распаковывается и каждая запись проверяется заново. UTF-8 декод без throw,
    /// невалидные байты — в символы замены.</summary>
    private static bool ZipIsClean(byte[] zip, string? token)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip, false), ZipArchiveMode.Read);
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                using Stream s = e.Open();
                using var reader = new StreamReader(s, new UTF8Encoding(false, false));
                // This checks each entry in the form the server receives, including bundle.txt.
                if (HasSecret(reader.ReadToEnd(), token)) return false;
            }

            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private enum Kind { LauncherLog, Report, Latest, Debug, Crash, HsErr }

    private sealed record Candidate(string Name, string Path, Kind Kind);

    /// <summary>Mutable — Text обрезается при ужатии.</summary>
    private sealed class Entry
    {
        public Entry(string name, Kind kind, string text)
        {
            Name = name; Kind = kind; Text = text;
        }

        public string Name { get; }
        public Kind Kind { get; }
        public string Text { get; set; }
    }
}
