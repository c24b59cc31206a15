using System.Globalization;
using System.Linq;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Prepare;

/// <summary>Итог уборки <c>hsperfdata_*</c>; Found = файлов-pid найдено, Deleted = удалено, Kept = оставлено живым, Failed = не вышло.</summary>
public sealed record HsCleanResult(int Found, int Deleted, int Kept, int Failed)
{
    public static HsCleanResult Nothing { get; } = new(0, 0, 0, 0);
}

/// <summary>
/// Уборка осиротевших <c>hsperfdata_*</c> во временной папке игры: файлы-pid завершившихся JVM
/// удаляются, файлы живых процессов остаются.
/// </summary>
public sealed class HsperfCleaner
{
    public const string DirMask = "hsperfdata_*";
    /// <summary>Длиннее — такой pid не бывает; проверка перед int.TryParse — без исключения на каждое имя.</summary>
    public const int MaxPidDigits = 10;

    private readonly GameLayout _layout;
    private readonly IProcessProbe _probe;
    private readonly LauncherLog _log;

    public HsperfCleaner(GameLayout layout, IProcessProbe? probe = null, LauncherLog? log = null)
    {
        _layout = layout;
        _probe = probe ?? SystemProcessProbe.Instance;
        _log = log ?? LauncherLog.None;
    }

    public HsCleanResult Clean(CancellationToken ct)
    {
        // Both paths are made absolute and stripped of a trailing separator, so the prefix check
        // below compares the same form.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_layout.Root));
        var tmp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_layout.Tmp));
        // Временная папка должна лежать внутри корня игры — проверка первой, до чего угодно ещё.
        if (!tmp.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            _log.Warn("уборка hsperfdata: временная папка вне корня игры — пропуск");
            return HsCleanResult.Nothing;
        }
        if (!Directory.Exists(tmp)) return HsCleanResult.Nothing;

        // Корень или временная папка — ссылка на другую папку: уборка задела бы чужие каталоги — пропуск.
        if (IsLink(new DirectoryInfo(root)))
        {
            _log.Warn("уборка hsperfdata: корень игры — ссылка на другую папку (точка повторного разбора) — пропуск");
            return HsCleanResult.Nothing;
        }
        // IsPlainPath is expected to reject links in the segments between root and tmp. The tmp
        // folder itself is checked separately.
        if (!SyncExecutor.IsPlainPath(root, tmp) || IsLink(new DirectoryInfo(tmp)))
        {
            _log.Warn("уборка hsperfdata: временная папка — ссылка на другую папку (точка повторного разбора) — пропуск");
            return HsCleanResult.Nothing;
        }

        int found = 0, deleted = 0, kept = 0, failed = 0;
        try
        {
            // Cancellation is checked once per hsperfdata folder. A cancel inside a folder is not
            // seen until the next folder starts.
            foreach (var dir in Directory.EnumerateDirectories(tmp, DirMask, SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                if (IsLink(new DirectoryInfo(dir))) continue;
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
                    {
                        // Only names that parse as a pid are counted. Other files stay and keep
                        // their folder non-empty.
                        if (!TryPid(Path.GetFileName(f), out var pid)) continue;
                        var info = new FileInfo(f);
                        if (IsLink(info) || (info.Attributes & FileAttributes.Directory) != 0) continue;
                        found++;
                        // A live or unprobeable pid is counted as Kept, and its file stays.
                        if (Alive(pid)) { kept++; continue; }
                        try { File.Delete(f); deleted++; }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed++; }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    _log.Warn($"уборка hsperfdata: каталог не прочитан ({e.GetType().Name})");
                    // A folder that could not be read is not removed, even if it is empty.
                    continue;
                }
                // Folders are removed only when nothing at all remains; a non-recursive delete
                // never removes anything left inside.
                DeleteIfEmpty(dir);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Перебор прервался — отчитываемся о том, что успели.
            _log.Warn($"уборка hsperfdata: перебор прервался ({e.GetType().Name}) — итог того, что успели");
        }
        _log.Info($"уборка hsperfdata: найдено {I(found)}, стёрто {I(deleted)}, оставлено {I(kept)}, не вышло {I(failed)}");
        return new HsCleanResult(found, deleted, kept, failed);
    }

    /// <summary>Имя файла как pid: ровно десятичные цифры — остальное не нашего формата, не трогаем.</summary>
    public static bool TryPid(string name, out int pid)
    {
        pid = 0;
        // Ten digits is the maximum, since int.MaxValue has ten. Longer names and empty names are
        // rejected here.
        if (name.Length is > MaxPidDigits or 0) return false;
        foreach (var c in name)
        {
            // Only ASCII digits are accepted, so signs, spaces and non-ASCII digits are refused.
            // This matches NumberStyles.None below.
            if (c is < '0' or > '9') return false;
        }
        // TryParse still fails on ten-digit values above int.MaxValue. Zero is refused as a pid.
        return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out pid) && pid > 0;
    }

    /// <summary>Зонд не сработал — считаем живым: стереть файл живой JVM хуже, чем оставить мусор.</summary>
    private bool Alive(int pid)
    {
        try { return _probe.IsAlive(pid); }
        catch (Exception) { return true; }
    }

    private void DeleteIfEmpty(string dir)
    {
        try
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir, recursive: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool IsLink(FileSystemInfo fsi)
        => fsi.LinkTarget is not null || (fsi.Attributes & FileAttributes.ReparsePoint) != 0;

    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
}
