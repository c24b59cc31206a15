using System.Globalization;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Prepare;

/// <summary>
/// Уносит чужие jar верхнего уровня <c>mods</c> (тех, что нет в манифесте)
/// в папку <c>mods.bak</c>.
/// </summary>
public sealed class ModsBakMover
{
    /// <summary>Повторы на сетевом диске или занятом другой программой файле.</summary>
    public const int MoveAttempts = 3;

    /// <summary>Сколько суффиксов перебирать при совпадении имени подряд.</summary>
    public const int MaxSuffix = 1000;

    /// <summary>Пауза между повторами.</summary>
    public static readonly TimeSpan MovePause = TimeSpan.FromMilliseconds(300);

    readonly string _root;
    readonly string _instance;
    readonly LauncherLog _log;
    readonly IBakFileOps _ops;
    readonly Func<DateTime> _clock;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public ModsBakMover(GameLayout layout, LauncherLog? log = null,
        IBakFileOps? ops = null, Func<DateTime>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _root = layout.Root;
        _instance = layout.Instance;
        BakDir = layout.ModsBak;
        _log = log ?? LauncherLog.None;
        _ops = ops ?? BakFileOps.Instance;
        _clock = clock ?? (() => DateTime.Now);
        _delay = delay ?? ((t, token) => Task.Delay(t, token));
    }

    /// <summary>mods.bak рядом с версией.</summary>
    public string BakDir { get; }

    /// <summary>mods активной версии.</summary>
    public string ModsDir => Path.Combine(_instance, "mods");

    /// <summary>Верхний уровень папки: имя и признак папки, в порядке обхода диска.</summary>
    /// <remarks>Если папки нет — пустой список.</remarks>
    public static IReadOnlyList<ModsEntry> List(string modsDir)
    {
        var root = new DirectoryInfo(modsDir);
        if (!root.Exists)
            return Array.Empty<ModsEntry>();
        return root.EnumerateFileSystemInfos()
            .Select(e => new ModsEntry(e.Name,
                (e.Attributes & FileAttributes.Directory) != 0))
            .ToList();
    }

    /// <summary>
    /// Уносит в <c>mods.bak</c> чужие jar верхнего уровня <c>mods</c>.
    /// Без манифеста ничего не трогает.
    /// </summary>
    /// <remarks>
    /// Если <c>mods</c> или <c>mods.bak</c> — ссылка на другую папку или
    /// <c>mods.bak</c> не создать, не уносит ничего и отмечает отказ.
    /// </remarks>
    /// <exception cref="OperationCanceledException">Нажата «Отмена».</exception>
    public async Task<ModsBakResult> RunAsync(Manifest? manifest, CancellationToken ct)
    {
        if (manifest is null)
            return ModsBakResult.Nothing;

        IReadOnlyList<string> foreign;
        try
        {
            foreign = ModsBakPlanner.Foreign(manifest.Files.Select(f => f.Path), List(ModsDir));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"чужие моды: папку mods не прочитать ({e.GetType().Name})");
            // A read failure gives Nothing, not a refusal, so Failed stays 0.
            return ModsBakResult.Nothing;
        }
        if (foreign.Count == 0)
            return ModsBakResult.Nothing;

        try
        {
            // Checking a path inside mods and inside mods.bak, not the folders themselves, lets
            // IsPlainPath look at each folder as part of a path. The name "x" need not exist.
            if (!SyncExecutor.IsPlainPath(_instance, Path.Combine(ModsDir, foreign[0]))
                || !SyncExecutor.IsPlainPath(_root, Path.Combine(BakDir, "x")))
            {
                return RefuseAll(foreign, "mods или mods.bak — ссылка на другую папку"
                    + " (точка повторного разбора)");
            }
            Directory.CreateDirectory(BakDir);
            // This repeats the check after CreateDirectory, because the first check may have run
            // before mods.bak existed.
            if (!SyncExecutor.IsPlainPath(_root, Path.Combine(BakDir, "x")))
                return RefuseAll(foreign, "mods.bak — ссылка на другую папку"
                    + " (точка повторного разбора)");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return RefuseAll(foreign, $"папку mods.bak не создать ({e.GetType().Name})");
        }

        var moved = new List<(string Name, string Target)>();
        var failed = 0;
        // One stamp serves the whole pass, so every renamed file from one run shares a suffix. For
        // example, a.jar becomes a-<stamp>.jar, then a-<stamp>-2.jar.
        var stamp = _clock().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        foreach (var name in foreign)
        {
            // Cancellation is checked between files. Files already moved stay in mods.bak.
            ct.ThrowIfCancellationRequested();
            var target = FreeName(name, stamp);
            if (target is null)
            {
                failed++;
                _log.Warn($"чужой мод не унесён: {name} — в mods.bak не нашлось свободного имени");
            }
            else if (await MoveWithRetryAsync(Path.Combine(ModsDir, name),
                         Path.Combine(BakDir, target), ct).ConfigureAwait(false))
            {
                moved.Add((name, target));
            }
            else
            {
                failed++;
                _log.Warn($"чужой мод не унесён: {name} — файл занят другой программой;"
                    + " игра запустится и так");
            }
        }

        if (moved.Count > 0)
        {
            _log.Info($"чужие моды унесены в mods.bak ({moved.Count}): "
                + string.Join(", ", moved.Select(m => m.Name == m.Target
                    ? m.Name : $"{m.Name} → {m.Target}")));
        }
        // Refused stays false here even when every move failed.
        return new ModsBakResult(moved, failed, false);
    }

    /// <summary>Остаётся весь список: папка не та, куда мы решили.</summary>
    ModsBakResult RefuseAll(IReadOnlyList<string> foreign, string why)
    {
        _log.Warn($"чужие моды не унесены ({foreign.Count}): {why}");
        // On refusal every foreign file counts as failed and none is moved.
        return new ModsBakResult(Array.Empty<(string, string)>(), foreign.Count, true);
    }

    /// <summary>Свободное в имени: своё, с отметкой, а там — перебор.</summary>
    string? FreeName(string name, string stamp)
    {
        if (!_ops.Exists(Path.Combine(BakDir, name)))
            return name;
        var ext = Path.GetExtension(name);
        // The file name always ends with .jar here, so the stem is the name without ".jar".
        var stem = name[..^ext.Length];
        var first = $"{stem}-{stamp}{ext}";
        if (!_ops.Exists(Path.Combine(BakDir, first)))
            return first;
        // The stamped name without a number counts as the first. Numbers 2 to 1000 give 999 more
        // tries, and after that the file counts as failed.
        for (var n = 2; n <= MaxSuffix; n++)
        {
            var next = $"{stem}-{stamp}-{n.ToString(CultureInfo.InvariantCulture)}{ext}";
            if (!_ops.Exists(Path.Combine(BakDir, next)))
                return next;
        }
        return null;
    }

    /// <summary>Попытки переноса с паузой между ними.</summary>
    async Task<bool> MoveWithRetryAsync(string source, string destination, CancellationToken ct)
    {
        // With MoveAttempts = 3 there are three tries and two pauses of 300 ms. There is no pause
        // after the last failure. Exceptions other than IO or access errors propagate at once.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                _ops.Move(source, destination);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (attempt >= MoveAttempts - 1)
                    return false;
            }
            // Cancellation during the pause throws out of RunAsync.
            await _delay(MovePause, ct).ConfigureAwait(false);
        }
    }
}

/// <summary>Верхний уровень <c>mods</c>: имя, и папка ли.</summary>
public sealed record ModsEntry(string Name, bool IsDirectory);

/// <summary>Прогноз mods.bak из манифеста и списка папки.</summary>
public static class ModsBakPlanner
{
    /// <summary>
    /// Чужие: файлы <c>.jar</c> верхнего уровня, которых нет среди
    /// <c>mods/</c>-путей манифеста; порядок по имени, Ordinal.
    /// </summary>
    public static IReadOnlyList<string> Foreign(
        IEnumerable<string> manifestPaths, IEnumerable<ModsEntry> top)
    {
        // Manifest paths are normalised to '/' and compared case-insensitively. Only "mods/"
        // entries count, and nested ones never match a top-level name.
        var pack = new HashSet<string>(
            manifestPaths.Select(p => p.Replace('\\', '/'))
                .Where(p => p.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)),
            StringComparer.OrdinalIgnoreCase);
        // Only top-level .jar files count; folders and names holding a separator are skipped.
        // Ordinal ordering gives the same pass order whatever order the disk lists entries in.
        return top
            .Where(e => !e.IsDirectory
                && e.Name.Length > 0
                && e.Name.IndexOfAny(['/', '\\']) < 0
                && e.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                && !pack.Contains("mods/" + e.Name))
            .Select(e => e.Name)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
    }
}
