/*
 * Brings a game folder in line with a sync plan and records the manifest as installed. Snapshot
 * reads the current disk state for manifest files and tools, and hashes only pack files whose size
 * already matches. ExecuteAsync then runs in a fixed order: path and reparse checks, a free-space
 * check, the pending record, parallel downloads with duplicate files copied from the first,
 * deletes, the manifest and installed records, and clearing pending. Downloads share a four-slot
 * gate and a linked cancellation source, so one real failure stops the rest, and Worst picks the
 * exception to surface.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melrotec.Core.Contract;
using Melrotec.Core.Log;
using Melrotec.Core.Paths;

namespace Melrotec.Core.Sync;

/// Запись о файле на диске: размер и SHA-256, если его считали.
/// size = −1 — reparse point: по нашей конвенции он чужой.
public sealed record DiskEntry(long Size, string? Sha256);

/// Качает блобы, раскладывает копии одинаковых файлов, удаляет лишнее
/// и записывает манифест как установленный. Из упавших задач наружу уходит
/// самое тяжёлое исключение, а не первое.
public sealed class SyncExecutor
{
    /// <summary>
    /// Caps both the snapshot hashing loop and the number of concurrent download jobs.
    /// </summary>
    public const int Parallelism = 4;
    /// <summary>
    /// Kept free on top of the bytes to download; the space check demands need plus this.
    /// </summary>
    public const long SpareBytes = 1024L * 1024 * 1024; // зазор, ГБ.

    private readonly Downloader _dl;
    private readonly LauncherLog _log;
    /// <summary>
    /// Free-space probe for a path; null means unknown, and the space check is then skipped. It can
    /// be replaced so the check runs without a real drive.
    /// </summary>
    private readonly Func<string, long?> _freeSpace;
    /// <summary>
    /// Called with a phase name after downloads, deletes, the manifest write and the installed
    /// write.
    /// </summary>
    private readonly Action<string> _step;

    public SyncExecutor(Downloader downloader, LauncherLog? log = null,
        Func<string, long?>? freeSpace = null, Action<string>? stepHook = null)
    {
        // Only the downloader is required; a missing log, probe or hook falls back to a no-op log,
        // DriveFree and an empty action.
        _dl = downloader;
        _log = log ?? LauncherLog.None;
        _freeSpace = freeSpace ?? DriveFree;
        _step = stepHook ?? (_ => { });
    }

    /// Свободное на диске. `null` — бери на веру.
    public static long? DriveFree(string path)
    {
        try
        {
            // Reduces the path to its drive root; an empty root or a failing lookup gives null
            // rather than an exception.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// Снимок диска по файлам и инструментам манифеста.
    public static DiskSnapshot Snapshot(SyncPaths paths, Manifest manifest, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var files = new ConcurrentDictionary<string, DiskEntry>(StringComparer.Ordinal);
        var tools = new ConcurrentDictionary<string, DiskEntry>(StringComparer.Ordinal);
        // Files and tools are gathered into one list so a single parallel loop covers both; isTool
        // decides which dictionary gets the result.
        var entries = new List<(string path, string full, long size, bool hashable, bool isTool)>();

        foreach (var f in manifest.Files)
        {
            // A manifest path that resolves outside the instance folder aborts the whole snapshot.
            var full = InstancePathValidator.Resolve(paths.Instance, f.Path)
                ?? throw new SyncRefusedException($"путь вне папки игры: {f.Path}");
            // Only pack-mode files are hashed; tools are always hashable.
            entries.Add((f.Path, full, f.Size, f.Mode == PackFileMode.Pack, isTool: false));
        }
        foreach (var t in manifest.Tools)
            entries.Add((t.FileName, Path.Combine(paths.Tools, t.FileName), t.Size, hashable: true, isTool: true));
        Parallel.ForEach(entries,
            new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
            e =>
            {
                var fi = new FileInfo(e.full);
                // Missing files get no entry at all, so absence from the dictionary means the file
                // is not on disk.
                if (!fi.Exists) return;
                DiskEntry entry;
                if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                    // reparse point — чужое окно в игровую папку.
                    entry = new DiskEntry(-1, null);
                // не пак или размер другой — без хэша.
                else if (!e.hashable || fi.Length != e.size) entry = new DiskEntry(fi.Length, null);
                else
                {
                    // Blocks the worker thread on the async hash; a read or access error falls
                    // back to an entry without a hash instead of failing the snapshot.
                    try { entry = new DiskEntry(fi.Length, Downloader.Sha256OfAsync(e.full, ct).GetAwaiter().GetResult()); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { entry = new DiskEntry(fi.Length, null); }
                }
                (e.isTool ? tools : files)[e.path] = entry;
            });
        return new DiskSnapshot(files, tools, sw.ElapsedMilliseconds);
    }

    public async Task<ExecResult> ExecuteAsync(
        SyncPlan plan, Manifest manifest, byte[] manifestBytes, string manifestSha256,
        SyncPaths paths, SyncState state, string token,
        IProgress<SyncProgress>? progress, CancellationToken ct)
    {
        // Every download target is resolved before anything is written, so a path outside the
        // folder or through a reparse point refuses the sync with nothing changed.
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in plan.Downloads)
        {
            var full = InstancePathValidator.Resolve(paths.Instance, f.File.Path)
                ?? throw new SyncRefusedException($"путь вне папки игры: {f.File.Path}");
            if (!IsPlainPath(paths.Instance, full))
                throw new LocalFolderRefusedException(
                    "в папке игры ссылка на другую папку (точка повторного разбора) — синхронизация остановлена");
            targets[f.File.Path] = full;
        }
        // Created first because IsReparse reports false for a missing folder.
        Directory.CreateDirectory(paths.Tools);
        if (IsReparse(paths.Tools))
            throw new LocalFolderRefusedException("папка tools — ссылка на другую папку");

        // Files with an equal SHA-256 form one group: the blob is fetched once and the other
        // members are copied from it.
        var packGroups = plan.Downloads
            .GroupBy(f => f.File.Sha256, StringComparer.Ordinal)
            .ToList();
        var toolTasks = plan.Tools.Where(t => t.Download).ToList();

        // Sums each group as its first size times its member count. Example: two 100-byte files
        // with one hash plus a 50-byte tool give 250.
        var need = packGroups.Sum(g => g.First().File.Size * g.Count()) + toolTasks.Sum(t => t.Tool.Size);

        var has = _freeSpace(paths.Instance);
        // Nothing to download, or unknown free space, skips the check.
        if (need > 0 && has != null && has.Value < need + SpareBytes)
        {
            // The shortfall in GiB is rounded up to a tenth: a shortfall of 0.43 GiB becomes 4.3,
            // its ceiling is 5, and it is shown as 0.5.
            var extraGb = Math.Ceiling((need + SpareBytes - has.Value) / (double)(1024L * 1024 * 1024) * 10) / 10;
            throw new SyncRefusedException($"Не хватает места на диске — освободи ещё {extraGb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ГБ");
        }

        // Pending is written before any download and only when there is something to fetch; it is
        // cleared only after the installed record.
        if (plan.Downloads.Any() || toolTasks.Count > 0)
            state.WritePending(manifest.Version, manifestSha256, manifestBytes);

        // Progress counts every planned file, twins included; tools are not counted.
        int total = plan.Downloads.Count(), done = 0;
        progress?.Report(new SyncProgress(SyncStage.Downloading, 0, total));

        using var gate = new SemaphoreSlim(Parallelism);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        int objects = 0, toolsDownloaded = 0;
        // Runs one job inside the four-slot gate. A non-cancel failure cancels the linked source
        // so the other jobs stop, while cancellations don't trigger it. If the wait itself is
        // cancelled, no slot is held and none is released.
        async Task RunJobAsync(Func<Task> job)
        {
            await gate.WaitAsync(cts.Token).ConfigureAwait(false);
            try { await job().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await cts.CancelAsync().ConfigureAwait(false);
                throw;
            }
            finally { gate.Release(); }
        }

        var tasks = new List<Task>();
        foreach (var g in packGroups)
        {
            var items = g.ToList();
            tasks.Add(RunJobAsync(async () =>
            {
                // The first member of the group receives the blob, and its path is the copy source
                // for the rest.
                await _dl.DownloadAsync(g.Key, items[0].File.Size, targets[items[0].File.Path], token,
                    cts.Token).ConfigureAwait(false);
                Interlocked.Increment(ref objects);
                progress?.Report(new SyncProgress(SyncStage.Downloading, Interlocked.Increment(ref done), total));
                // остальные файлы с тем же хэшем — копии первого.
                foreach (var twin in items.Skip(1))
                {
                    await _dl.PlaceCopyAsync(targets[items[0].File.Path], g.Key, twin.File.Size,
                        targets[twin.File.Path], cts.Token).ConfigureAwait(false);
                    progress?.Report(new SyncProgress(SyncStage.Downloading, Interlocked.Increment(ref done), total));
                }
            }));
        }
        foreach (var t in toolTasks)
        {
            var dest = Path.Combine(paths.Tools, t.Tool.FileName);
            tasks.Add(RunJobAsync(async () =>
            {
                await _dl.DownloadAsync(t.Tool.Sha256, t.Tool.Size, dest, token,
                    cts.Token).ConfigureAwait(false);
                Interlocked.Increment(ref toolsDownloaded);
            }));
        }
        // Any failure is replaced by the most severe one from all faulted tasks.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch { throw Worst(tasks, ct); }
        _step("after-downloads");

        var deleted = new List<string>();
        // Deletes run only after every download succeeded; skipped or failed deletions are logged
        // and left out of the result.
        foreach (var path in plan.Deletes)
            if (SafeDelete(paths.Instance, path))
                deleted.Add(path);
        _step("after-deletes");

        // The manifest is written before the installed record, and pending is cleared last; each
        // step is reported to the hook.
        state.WriteManifest(manifest.Version, manifestBytes);
        _step("after-manifest");
        state.WriteInstalled(new InstalledRecord(manifest.Version, manifestSha256, DateTimeOffset.UtcNow));
        state.ClearPending();
        _step("after-installed");
        return new ExecResult(objects, toolsDownloaded, deleted);
    }

    /// Самое тяжёлое исключение упавших задач: отказ авторизации, затем отказ
    /// контракта или синхронизации, затем недоступность хранилища, затем любое
    /// не-отменное. Отмена пользователем пробрасывается как есть.
    private static Exception Worst(List<Task> tasks, CancellationToken ct)
    {
        // Collects the inner exceptions before checking the caller's token, so a user cancellation
        // wins over any job failure.
        var inner = tasks.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions).ToList();
        ct.ThrowIfCancellationRequested();
        // Falls through the priority order. If every failure was a cancellation, the first one is
        // returned; with no inner exceptions, a new OperationCanceledException is returned.
        return inner.FirstOrDefault(e => e is StoreUnauthorizedException)
            ?? inner.FirstOrDefault(e => e is StoreContractException or SyncRefusedException)
            ?? inner.FirstOrDefault(e => e is StoreDownException)
            ?? inner.FirstOrDefault(e => e is not OperationCanceledException)
            ?? inner.FirstOrDefault() ?? new OperationCanceledException();
    }

    /// Удаляет только обычный файл внутри папки игры; ссылки, папки и пути
    /// через reparse-точки пропускает.
    private bool SafeDelete(string instance, string path)
    {
        // Returns true only for a file actually deleted; a missing file returns false without a
        // log line.
        var full = InstancePathValidator.Resolve(instance, path);
        if (full == null) { _log.Warn($"удаление пропущено (путь вне папки игры): {path}"); return false; }
        try
        {
            var fi = new FileInfo(full);
            if (!fi.Exists) return false;
            // Directories, reparse files and files reached through a reparse folder are left in
            // place.
            if ((fi.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !IsPlainPath(instance, full))
            {
                _log.Warn($"удаление пропущено (ссылка или не обычный файл): {path}");
                return false;
            }
            fi.Delete();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"удаление не вышло: {path} ({ex.GetType().Name})");
            return false;
        }
    }

    /// Ни корень игры, ни одна папка между ним и файлом не reparse-точка.
    public static bool IsPlainPath(string instance, string full)
    {
        // Trimming the separator keeps the length comparison right for a root given with a
        // trailing slash.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instance));
        if (IsReparse(root)) return false;
        // Walks parent folders up to, but not including, the root. Example: root C:\g and
        // C:\g\a\b\f.txt check C:\g\a\b and C:\g\a, then stop at C:\g, which was checked above.
        for (var d = Path.GetDirectoryName(full); d != null && d.Length > root.Length; d = Path.GetDirectoryName(d))
            if (IsReparse(d)) return false;
        return true;
    }

    /// Папка существует и является reparse-точкой или ссылкой.
    private static bool IsReparse(string dir)
    {
        var di = new DirectoryInfo(dir);
        // A missing folder counts as not a reparse point; LinkTarget also catches links.
        return di.Exists && ((di.Attributes & FileAttributes.ReparsePoint) != 0 || di.LinkTarget != null);
    }
}
