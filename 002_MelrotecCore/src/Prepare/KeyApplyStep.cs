using Melrotec.Core.Contract;
using Melrotec.Core.Log;
using Melrotec.Core.Paths;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Prepare;

/// <summary>
/// ступень запуска: применить аддитивные ключи пака к toml-настройкам модов.
///
/// Список файлов и ключей — <see cref="Manifest.Keys"/>. Дописываются только отсутствующие
/// ключи; файл, который не читается или не разбирается, не трогают и пишут об этом в журнал.
/// После записи файл перечитывается: если ключи не встали — итог MISMATCH.
/// </summary>
public sealed class KeyApplyStep
{
    /// <summary>сколько раз пытаться записать файл.</summary>
    public const int MoveAttempts = 3;

    /// <summary>файлы больше этого размера не читаются и не правятся.</summary>
    public const long MaxFileBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Three attempts with two pauses of 300 ms each add at most about 0.6 s of waiting per file on
    /// top of the moves themselves.
    /// </summary>
    public static readonly TimeSpan MovePause = TimeSpan.FromMilliseconds(300);

    private readonly string _instance;
    private readonly LauncherLog _log;
    private readonly IFileMover _mover;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public KeyApplyStep(string instance, LauncherLog? log = null,
        IFileMover? mover = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _instance = instance;
        _log = log ?? LauncherLog.None;
        _mover = mover ?? FileMover.Instance;
        // The delay is injectable so the retry pauses can be replaced by an instant task.
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    /// <summary>перевод строк нового файла под платформу: Windows CRLF, иначе LF.</summary>
    public static string NewFileNewline => OperatingSystem.IsWindows() ? "\r\n" : "\n";

    /// <summary>
    /// применить ключи манифеста по файлам. Пустой список ключей не создаёт файлов.
    /// Каждый файл обрабатывается отдельно: отказ одного не отменяет запись других;
    /// итог <see cref="KeysVerdict.Mismatch"/>, если хоть один файл после записи не сошёлся.
    /// </summary>
    public async Task<KeysStepResult> ApplyAsync(Manifest? manifest, CancellationToken ct)
    {
        // With no keys, no file is opened or created, but the manifest's skipped count is still
        // reported.
        if (manifest == null || manifest.Keys.Count == 0)
            return KeysStepResult.Empty(manifest?.KeysSkipped ?? 0);

        int set = 0, already = 0, added = 0, refused = 0;
        bool written = false, mismatch = false;

        // файлы идут порядком первого ключа, не по алфавиту
        foreach (var group in manifest.Keys.GroupBy(k => k.File, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();

            var keys = group.ToList();
            var outcome = await ApplyFileAsync(group.Key, keys, ct).ConfigureAwait(false);
            set += outcome.Result.Count(KeyOutcome.Set);
            already += outcome.Result.Count(KeyOutcome.Already);
            added += outcome.Result.Added;
            refused += outcome.Result.Count(KeyOutcome.ParseRefused);
            written |= outcome.Written;
            mismatch |= outcome.Mismatch;
        }

        // Mismatch outranks Refused: a file that was written but did not settle matters more than
        // a file that was left alone.
        var verdict = mismatch ? KeysVerdict.Mismatch : refused > 0 ? KeysVerdict.Refused : KeysVerdict.Ok;
        _log.Info($"ключи пака: всего {manifest.Keys.Count}, поставлено {set}, уже стояли {already}, дописано {added}, отказ {refused}, пропущено {manifest.KeysSkipped}, итог {verdict}");

        return new KeysStepResult(manifest.Keys.Count, set, already, added, refused, manifest.KeysSkipped, written, verdict);
    }

    /// <summary>применить ключи одного файла и проверить, что они встали.</summary>
    private async Task<FileOutcome> ApplyFileAsync(string file, List<ManifestKey> keys, CancellationToken ct)
    {
        FileOutcome Reject(string why)
        {
            _log.Warn($"ключи пака: {file} не тронут — {why}; «Играть» продолжается");
            return new FileOutcome(
                new KeyApplyResult(null, keys.Select(k => new KeyResult(k, KeyOutcome.ParseRefused)).ToList(), why),
                false,
                false);
        }

        // путь должен лежать внутри папки игры
        var full = InstancePathValidator.Resolve(_instance, file);
        // Resolve returning null means the path escapes the game folder; nothing outside it is
        // ever read or written.
        if (full == null)
            return Reject("путь вне папки игры");
        // по дороге к файлу не должно быть ссылок на другие папки
        if (!SyncExecutor.IsPlainPath(_instance, full))
            return Reject("по дороге ссылка на другую папку (точка повторного разбора)");

        byte[]? bytes;
        try
        {
            // A missing file comes back as null with no reason; it goes on to the applier as null
            // bytes, and the applier may then build a new file.
            bytes = ReadOrNull(full, out var why);
            if (why != null)
                return Reject(why);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Reject($"файл не читается ({e.GetType().Name})");
        }

        // New files get the platform's line ending; the check after writing uses "\n" because it
        // only parses and never writes.
        var applied = TomlKeyApplier.ApplyBytes(bytes, keys, NewFileNewline);
        if (applied.Result.Refused)
            return Reject(applied.Result.RefuseReason!);
        // No new bytes means every key was already present, so nothing is written and the reread
        // check is skipped.
        if (applied.NewBytes == null)
            return new FileOutcome(applied.Result, false, false);

        // A write that fails after every retry still goes through the reread below; the old
        // contents then lack the keys, so the result is Mismatch.
        var written = await WriteAsync(full, applied.NewBytes, ct).ConfigureAwait(false);

        // перечитать файл: все ключи должны оказаться на месте
        var settled = false;
        try
        {
            var after = ReadOrNull(full, out var whyAfter);
            if (whyAfter == null && after != null)
            {
                var recheck = TomlKeyApplier.ApplyBytes(after, keys, "\n");
                // The file counts as settled only if a second apply would change nothing: every
                // key reads back as Already.
                settled = !recheck.Result.Refused
                    && recheck.Result.Keys.All(k => k.Outcome == KeyOutcome.Already);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            settled = false;
        }

        if (!settled)
        {
            _log.Error($"КЛЮЧИ ПАКА НЕ ВСТАЛИ: {file} после записи не сходится с реестром " +
                       "(MISMATCH) — напиши Павлу");
        }

        return new FileOutcome(applied.Result, written, !settled);
    }

    // не каталог, не ссылка и не больше MaxFileBytes; файла нет — null без причины
    private static byte[]? ReadOrNull(string full, out string? why)
    {
        why = null;
        if (Directory.Exists(full))
        {
            why = "на месте файла каталог";
            return null;
        }

        var info = new FileInfo(full);
        // A broken link does not exist but still has a LinkTarget, so it is refused instead of
        // being treated as missing; a link is never followed to read or overwrite its target.
        if (info.LinkTarget != null || info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            why = "файл — ссылка (точка повторного разбора)";
            return null;
        }

        if (!info.Exists)
            return null;
        if (info.Length > MaxFileBytes)
        {
            // With the 4 MiB limit, this reads "файл больше 4 МБ".
            why = "файл больше " + (MaxFileBytes / 1024 / 1024) + " МБ";
            return null;
        }

        // The size check and the read are separate, so a file that grows between them is still
        // read whole.
        return File.ReadAllBytes(full);
    }

    /// <summary>записать байты на место файла: до <see cref="MoveAttempts"/> попыток
    /// с паузой <see cref="MovePause"/> между ними.</summary>
    private async Task<bool> WriteAsync(string full, byte[] bytes, CancellationToken ct)
    {
        for (var attempt = 0; attempt < MoveAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The token is checked only between attempts; ReplaceAsync itself is not given it.
            if (await _mover.ReplaceAsync(full, bytes))
                return true;
            if (attempt < MoveAttempts - 1)
                await _delay(MovePause, ct).ConfigureAwait(false);
        }
        return false;
    }

    private sealed record FileOutcome(KeyApplyResult Result, bool Written, bool Mismatch);
}
