using System.Globalization;
using System.Linq;
using System.Text;
using Melrotec.Core.Log;

namespace Melrotec.Core.Prepare;

/// <summary>Итог подчистки аварийных отчётов; Found = найдено всего, Scrubbed = из них вычищено.</summary>
public sealed record HsErrScrubResult(int Found, int Scrubbed, int Failed)
{
    public static HsErrScrubResult Nothing { get; } = new(0, 0, 0);
}

/// <summary>
/// Аварийные отчёты JVM (<c>hs_err_pid*.log</c>): они лежат в папке игры, а в своей шапке показывают
/// и <c>-Dminecraft.launcher.token</c> тоже — поэтому токен в них заменяется маской.
/// </summary>
public sealed class HsErrScrubber
{
    /// <summary>Больше — отчёт такого объёма не трогаем; Failed, не крах.</summary>
    public const long MaxBytes = 16L * 1024 * 1024;
    public const string FileMask = "hs_err_pid*.log";
    /// <summary>Короче — точный токен не ищем.</summary>
    public const int MinLiteralLength = 8;
    private const string Mask = "***";

    private readonly LauncherLog _log;

    public HsErrScrubber(LauncherLog? log = null)
    {
        _log = log ?? LauncherLog.None;
    }

    /// <summary>Подчищает отчёты в верхнем уровне <paramref name="dirs"/>: сначала общий поиск токенов, потом точный токен.</summary>
    /// <param name="dirs">Куда заглядывать — уже собранный список папок.</param>
    /// <param name="sinceUtc">Отчёты, записанные раньше этого момента, не трогаем.</param>
    /// <param name="literalToken">
    /// Токен сессии, если известен: его вхождения заменяются точно, с учётом регистра.
    /// </param>
    public HsErrScrubResult Scrub(IReadOnlyList<string> dirs, DateTime? sinceUtc = null, string? literalToken = null)
    {
        // A token shorter than MinLiteralLength is ignored, so only the general token search runs;
        // null and empty behave the same way.
        var literal = literalToken is { Length: >= MinLiteralLength } ? literalToken : null;
        int found = 0, scrubbed = 0, failed = 0;
        foreach (var dir in dirs)
        {
            List<string> files;
            try
            {
                var info = new DirectoryInfo(dir);
                if (!info.Exists || IsLink(info)) continue;
                // List, а не ленивый перебор: ошибки чтения папки ловятся здесь, а не в цикле ниже.
                files = Directory.EnumerateFiles(dir, FileMask, SearchOption.TopDirectoryOnly).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Папку не дочитали: отчёты там могут остаться с токеном — не скрываем.
                _log.Warn($"аварийные отчёты JVM: папка не прочитана ({e.GetType().Name})");
                continue;
            }
            // A file that is Skipped is not counted as found, so Found covers only reports inside
            // the time window. Clean, Scrubbed and Failed each count toward Found.
            foreach (var file in files)
                switch (ScrubOne(file, sinceUtc, literal))
                {
                    case FileOutcome.Clean:
                        found++;
                        break;
                    case FileOutcome.Scrubbed:
                        found++;
                        scrubbed++;
                        break;
                    case FileOutcome.Skipped:
                        break;
                    default:
                        found++;
                        failed++;
                        break;
                }
        }
        if (found > 0)
            _log.Info($"аварийные отчёты JVM: найдено {I(found)}, токен заменён в {I(scrubbed)}, не вышло {I(failed)}");
        return new HsErrScrubResult(found, scrubbed, failed);
    }

    /// <summary>
    /// Один файл: читаем как Latin-1 — любые байты переживают чтение и запись без изменений.
    /// </summary>
    private FileOutcome ScrubOne(string file, DateTime? sinceUtc, string? literal)
    {
        string? tmp = null;
        try
        {
            var fi = new FileInfo(file);
            // The name is checked again because the enumeration pattern can also match longer
            // extensions on some platforms. The file may also have been replaced by a link or a
            // directory since the listing.
            if (!fi.Name.EndsWith(".log", StringComparison.Ordinal)
                || IsLink(fi) || (fi.Attributes & FileAttributes.Directory) != 0 || !fi.Exists)
                return FileOutcome.Skipped;
            var mtime = fi.LastWriteTimeUtc;
            // The last-write time is read before any rewrite, so the same value can be put back
            // afterwards.
            if (sinceUtc is { } since && mtime < since) return FileOutcome.Skipped;

            // An oversized report is counted as Failed rather than Skipped, so a possibly
            // unscrubbed token still shows up in the totals.
            if (fi.Length > MaxBytes)
            {
                // Больше потолка — в память не читаем.
                _log.Warn("аварийный отчёт JVM больше 16 МБ — не тронут");
                return FileOutcome.Failed;
            }

            // Latin-1 maps each byte to one char, so a report with any content round-trips byte
            // for byte outside the replaced spans.
            var original = Encoding.Latin1.GetString(File.ReadAllBytes(file));
            var clean = SecretRedactor.RedactTokens(original);
            // Точный токен сессии — сравнение с учётом регистра.
            if (literal is not null) clean = clean.Replace(literal, Mask, StringComparison.Ordinal);
            // Nothing is written when the text is unchanged, so a clean report keeps its bytes and
            // timestamp.
            if (string.Equals(original, clean, StringComparison.Ordinal)) return FileOutcome.Clean;

            // Черновик рядом — одна файловая система, перемещение атомарно. На месте черновика
            // ссылка или каталог — не трогаем.
            var tempPath = file + ".tmp";
            var tempProbe = new FileInfo(tempPath);
            // The link check runs both through LinkTarget and through the reparse attribute, since
            // either one alone can miss a kind of reparse point.
            if (tempProbe.LinkTarget is not null
                || tempProbe.Exists && (tempProbe.Attributes & FileAttributes.ReparsePoint) != 0
                || Directory.Exists(tempPath))
            {
                _log.Warn("аварийный отчёт JVM не вычищен: на месте черновика ссылка или каталог");
                return FileOutcome.Failed;
            }
            // tmp is set only after the probe passes, so the finally block never deletes a path
            // that turned out to be a link or a directory.
            tmp = tempPath;
            if (tempProbe.Exists) File.Delete(tempPath);

            // CreateNew fails if something appeared at the draft path after the delete, so another
            // file is not written through.
            using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None))
                fs.Write(Encoding.Latin1.GetBytes(clean));
            File.Move(tempPath, file, overwrite: true);
            // After a successful move the draft no longer exists, so finally has nothing to
            // delete.
            tmp = null;
            // Метка — как у файла: подчистка её не меняет; диагностика по отчёту остаётся возможна.
            File.SetLastWriteTimeUtc(file, mtime);
            _log.Warn("аварийный отчёт JVM: токен заменён на " + Mask);
            return FileOutcome.Scrubbed;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"аварийный отчёт JVM не вычищен ({e.GetType().Name})");
            return FileOutcome.Failed;
        }
        finally
        {
            // Черновик валяться не должен: осталось бы соседством в той же папке.
            if (tmp is not null) TryDelete(tmp);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// This applies to both files and folders: a symlink or other reparse point is treated as a
    /// link and skipped.
    /// </summary>
    private static bool IsLink(FileSystemInfo fsi)
        => fsi.LinkTarget is not null || (fsi.Attributes & FileAttributes.ReparsePoint) != 0;

    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    private enum FileOutcome { Skipped, Clean, Scrubbed, Failed }
}
