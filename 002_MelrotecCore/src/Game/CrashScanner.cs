using System;
using System.IO;
using System.Text;
using Melrotec.Core.Log;

namespace Melrotec.Core.Game;

/// <summary>
/// Разбор выхода игры. Собирает улики этого запуска — свежий журнал самой игры,
/// новейший отчёт о вылете, что Minecraft пишет в crash-reports\, и дамп
/// нативного вылета hs_err_pid*.log, — прогоняет их через классификатор и
/// называет причину кодом CrashCause, который уходит в отчёт запуска как GAME_CRASH.
/// </summary>
public sealed partial class CrashScanner
{
    /// <summary>Сколько байт файла читаем: журнал может быть раздут, поэтому
    /// у него берём хвост, у отчёта и дампа — начало.</summary>
    public const long MaxReadBytes = 2L * 1024 * 1024;

    // Запас против разницы часов между нашей машиной и NTFS-меткой файла.
    private static readonly TimeSpan Slack = TimeSpan.FromSeconds(5);

    private readonly GameLayout _layout;
    private readonly LauncherLog _log;

    /// <param name="layout">Раскладка каталогов этого запуска.</param>
    /// <param name="log">Журнал лаунчера; если не задан — LauncherLog.None.</param>
    public CrashScanner(GameLayout layout, LauncherLog? log = null)
    {
        _layout = layout;
        _log = log ?? LauncherLog.None;
    }

    /// <summary>
    /// Код причины в точно том написании, что закрытый набор GAME_CRASH в RunReport.
    /// </summary>
    public static string ReportValue(CrashCause cause) => cause switch
    {
        CrashCause.Oom => "OOM",
        CrashCause.OffHeap => "OFFHEAP",
        CrashCause.Gpu => "GPU",
        CrashCause.Generic => "GENERIC",
        _ => "NONE",
    };

    /// <summary>
    /// Разбирает выход процесса.
    /// </summary>
    /// <param name="startedAtUtc">Когда запуск начался — улики отбираются по нему.</param>
    /// <param name="exitCode">Код выхода процесса, если известен.</param>
    public CrashCause Scan(DateTime startedAtUtc, int? exitCode)
    {
        // Files written up to five seconds before the recorded start still count, so a clock gap
        // between this machine and file timestamps does not drop this run's own evidence. A file
        // from another run that ended inside that window can be picked up too.
        var since = startedAtUtc - Slack;

        // The game log is read from its end, because in a large log the last lines, where the exit
        // is recorded, fall in the tail.
        var latest = ReadFresh(Path.Combine(_layout.Instance, "logs", "latest.log"), since, tail: true, Encoding.UTF8);

        // Отчётом о вылете считается только свежий файл этого запуска.
        var report = ReadFresh(Newest(Path.Combine(_layout.Instance, "crash-reports"), "crash-*.txt", since),
            since, tail: false, Encoding.UTF8);

        // Дамп нативного вылета (ACCESS_VIOLATION и т.п.) ищем в Logs, Instance и Tmp.
        var hs = ReadFresh(Newest(new[] { _layout.Logs, _layout.Instance, _layout.Tmp }, "hs_err_pid*.log", since),
            since, tail: false, Encoding.Latin1);

        // Missing or unreadable evidence arrives as null, and the classifier treats null as "no
        // marker". A run that left no files therefore yields None on exit code 0 and Generic on
        // any other code.
        var cause = Classify(latest, report, hs, exitCode);
        _log.Info($"разбор выхода игры: GAME_CRASH={ReportValue(cause)} (журнал {(latest is null ? "нет" : "да")}, " +
                  $"отчёт о вылете {(report is null ? "нет" : "да")}, hs_err {(hs is null ? "нет" : "да")})");
        return cause;
    }

    /// <summary>
    /// Чистый классификатор — без файлов и без побочных эффектов: на вход три
    /// улики и код выхода.
    /// </summary>
    /// <remarks>
    /// При нулевом коде выхода — только Oom или None. Иначе по порядку: сбой
    /// нативного драйвера в hs_err, признаки отказа GPU в журнале или отчёте,
    /// нехватка кучи, нехватка памяти вне кучи, и в остальных случаях Generic.
    /// </remarks>
    public static CrashCause Classify(string? latestLog, string? crashReport, string? hsErr, int? exitCode)
    {
        // Heap exhaustion is computed before the branch because it is used on both sides. A null
        // exit code is not 0, so it takes the crash branch.
        var oom = HasHeapOom(latestLog) || HasHeapOom(crashReport);
        // The order is the priority. A driver frame in hs_err or a GPU marker beats OOM, and OOM
        // beats off-heap, so a log showing both heap and off-heap failures reports Oom.
        return exitCode == 0
            ? (oom ? CrashCause.Oom : CrashCause.None)
            : (hsErr is not null && IsNativeDriverCrash(hsErr) ? CrashCause.Gpu
            : (HasGpuMarker(latestLog) || HasGpuMarker(crashReport) ? CrashCause.Gpu
            : (oom ? CrashCause.Oom
            : (HasOffHeap(latestLog) || HasOffHeap(crashReport) ? CrashCause.OffHeap
            : CrashCause.Generic))));
    }

    /// <summary>
    /// Нехватка кучи Java: строка OutOfMemoryError или строка журнала,
    /// кончающаяся на «]: Out of memory» (в том числе с CRLF).
    /// </summary>
    private static bool HasHeapOom(string? t) =>
        t is not null && (t.Contains("java.lang.OutOfMemoryError: Java heap space", StringComparison.Ordinal)
            || OutOfMemoryLine().IsMatch(t));

    /// <summary>
    /// This is an exact, case-sensitive ordinal match on the phrase.
    /// </summary>
    private static bool HasOffHeap(string? t) =>
        t is not null && t.Contains("unable to allocate memory off-heap", StringComparison.Ordinal);

    /// <summary>
    /// Признаки отказа графического драйвера при старте GLFW.
    /// </summary>
    private static bool HasGpuMarker(string? t) =>
        t is not null && (GlfwDriverError().IsMatch(t)
            || t.Contains("Failed to initialize GLFW", StringComparison.Ordinal)
            || t.Contains("Please make sure you have up-to-date drivers", StringComparison.Ordinal));

    /// <summary>
    /// ACCESS_VIOLATION плюс фрейм «Problematic frame:» на одной из известных
    /// DLL драйверов AMD/NVIDIA/Intel. Чистый EXCEPTION_ACCESS_VIOLATION без
    /// этих DLL — не драйверный вылет.
    /// </summary>
    private static bool IsNativeDriverCrash(string hsErr) =>
        hsErr.Contains("EXCEPTION_ACCESS_VIOLATION", StringComparison.Ordinal)
        && ProblematicDriverFrame().IsMatch(hsErr);

    /// <summary>
    /// Multiline makes $ match at every line end, and $ stops before \n only, so \r? is what lets
    /// CRLF lines match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\]: Out of memory\\r?$",
        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex OutOfMemoryLine();

    /// <summary>
    /// [^\r\n]* keeps "GLFW error" and the listed code on the same line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("GLFW error[^\\r\\n]*(65542|65543|0x10006|0x10007|WGL:)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex GlfwDriverError();

    /// <summary>
    /// The driver DLL must sit on the line directly after "Problematic frame:". With CRLF the \r is
    /// absorbed by [^\n]*. IgnoreCase covers DLL names in any letter case.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"Problematic frame:[^\n]*\n[^\n]*\b(atio6axx|atioglxx|nvoglv64|ig[0-9a-z]*icd64)\.dll",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ProblematicDriverFrame();

    /// <summary>Новейший файл папки с подходящим под маску именем, изменённый не
    /// раньше since; null, если такого нет.</summary>
    private string? Newest(string dir, string pattern, DateTime since) =>
        Newest(new[] { dir }, pattern, since);

    /// <summary>
    /// Новейший файл среди нескольких папок; непрочитанная папка пропускается
    /// с записью в журнал.
    /// </summary>
    private string? Newest(string[] dirs, string pattern, DateTime since)
    {
        // A strict > means the first directory in the list wins a timestamp tie.
        string? best = null;
        var bestTime = DateTime.MinValue;
        foreach (var dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                // Only the top directory is searched. An I/O error on one file abandons the rest
                // of that directory through the catch below, but the other directories are still
                // searched.
                foreach (var f in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                {
                    var written = File.GetLastWriteTimeUtc(f);
                    if (written >= since && written > bestTime)
                    {
                        best = f;
                        bestTime = written;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the exception type is logged, never the path, so user names in paths do not
                // reach the log.
                _log.Warn($"разбор выхода игры: папка не прочитана: {ex.GetType().Name}");
            }
        }

        return best;
    }

    /// <summary>
    /// Читает файл, если он свежий. tail — брать хвост (журнал), иначе начало
    /// (отчёт и дамп); Minecraft пишет журнал в UTF-8, дамп JVM читаем как Latin1.
    /// </summary>
    private string? ReadFresh(string? path, DateTime since, bool tail, Encoding enc)
    {
        if (path is null)
        {
            return null;
        }

        try
        {
            // Freshness is checked again here because latest.log is never passed through Newest.
            if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < since)
            {
                return null;
            }

            // Sharing ReadWrite and Delete lets the read succeed while another process still holds
            // the file open for writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = fs.Length;
            // The cast cannot overflow, since count is at most 2 MiB. A 5 MiB log with tail=true
            // is read from offset 3 MiB to the end, while a 5 MiB report yields its first 2 MiB.
            var count = (int)Math.Min(length, MaxReadBytes);
            if (tail && length > count)
            {
                fs.Seek(length - count, SeekOrigin.Begin);
            }

            var bytes = new byte[count];
            var read = 0;
            // Read can return fewer bytes than asked. The loop continues until count is reached,
            // or stops early if the file shrank, and only the bytes actually read are decoded.
            while (read < count)
            {
                var r = fs.Read(bytes, read, count - read);
                if (r == 0)
                {
                    break;
                }

                read += r;
            }

            // A tail cut can split a multibyte UTF-8 character, and the decoder replaces it, which
            // leaves ASCII markers intact. Latin1 maps every byte, so a dump always decodes.
            return enc.GetString(bytes, 0, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"разбор выхода игры: файл не прочитан: {ex.GetType().Name}");
            return null;
        }
    }
}
