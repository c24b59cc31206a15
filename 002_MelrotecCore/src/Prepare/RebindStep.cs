/*
 * Moves the pack's key rebinds into the game's options.txt before launch and records which rebind
 * rows are settled in a JSON marker in the state folder. ApplyAsync runs the flow: check the
 * manifest verdict, read the marker, and stop early if every rebind id is already marked.
 * Otherwise it reads options.txt, lets OptionsTxtRebinder compute new bytes and per-row outcomes,
 * saves a one-time copy, writes through a draft and a move, and re-checks the written file. Only
 * on an Ok verdict does it add this run's outcomes to the marker. Most failures end as a Refused
 * or Mismatch verdict rather than an exception, and exits after the manifest checks go through
 * Finish, which logs one summary line.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Prepare;

/// <summary>
/// Шаг конвейера подготовки, переносящий клавиши пака на <c>options.txt</c> перед запуском игры.
/// Вердикт шага пишется в журнал; «Играть» продолжается при любом исходе.
///
/// <para>Обязательства:</para>
/// <list type="bullet">
/// <item><b><c>options.txt</c></b> — меняются только строки из таблицы пака; файл пишется через черновик
/// рядом и перемещение, пока файл занят — повтор с паузой.</item>
/// <item><b>Копия до записи.</b> Прежний файл один раз кладётся в состояние; без копии запись не делается.</item>
/// <item><b>Сверка после записи.</b> Файл перечитывается и сверяется с таблицей; расхождение — MISMATCH.</item>
/// <item><b>Отметка</b> (<c>rebinds.json</c>) хранит решённые строки; всё решено — файл настроек не читается.</item>
/// <item><b>Ссылки и каталоги на пути</b> — отказ без записи.</item>
/// </list>
/// </summary>
public sealed class RebindStep
{
    /// <summary>Сколько раз пробуем перемещение, пока файл занят.</summary>
    public const int MoveAttempts = 3;

    /// <summary>Больше этого — отметка считается испорченной.</summary>
    public const long MaxMarkerBytes = 64 * 1024;

    /// <summary>Пауза между попытками перемещения.</summary>
    public static readonly TimeSpan MovePause = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// The marker sits in the state folder. ApplyAsync reads it first and rewrites it only when the
    /// verdict stays Ok, keeping the old entries and adding this run's fresh outcomes.
    /// </summary>
    public const string MarkerFileName = "rebinds.json";

    /// <summary>Копию кладут в состояние, к имени добавляется идентификатор первой нерешённой строки.</summary>
    public const string CopyPrefix = "options.txt.pre-";

    /// <summary>
    /// These are the codes ParseMarker accepts, and they must match the strings Code produces;
    /// otherwise a marker this class wrote would be rejected next run and moved aside as broken.
    /// There is no code for Already because rows settled earlier are never written again.
    /// </summary>
    private static readonly string[] MarkerOutcomes = { "CHANGED", "ALREADY_NEW", "PERSONAL", "BUSY", "ABSENT", "FRESH" };

    private readonly GameLayout _layout;
    private readonly LauncherLog _log;
    /// <summary>
    /// Performs the final draft-to-options.txt move in WriteAsync. Only that move goes through it;
    /// the marker and copy moves call File.Move directly.
    /// </summary>
    private readonly IFileMover _mover;

    // Пауза между попытками перемещения, по умолчанию Task.Delay.
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Only layout is required. The log falls back to LauncherLog.None, the mover to
    /// FileMover.Instance and the pause to Task.Delay, so a delay that returns at once makes the
    /// retry loop run without waiting.
    /// </summary>
    public RebindStep(
        GameLayout layout,
        LauncherLog? log = null,
        IFileMover? mover = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _layout = layout;
        _log = log ?? LauncherLog.None;
        _mover = mover ?? FileMover.Instance;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    /// <summary>
    /// Проход шага: вердикт и итоги. Отмена — через токен, в том числе во время паузы между попытками записи.
    /// </summary>
    public async Task<RebindStepResult> ApplyAsync(Manifest manifest, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A missing manifest and a None verdict both return here without any log line, since
        // Finish is not called.
        if (manifest is null || manifest.RebindsVerdict == RebindsVerdict.None)
        {
            return RebindStepResult.None(0);
        }

        if (manifest.RebindsVerdict == RebindsVerdict.Refused)
        {
            _log.Warn("таблица переносов пака отвергнута — перенос пропущен; «Играть» продолжается");
            // The count comes from RebindsTotal, not from the Rebinds list, which is not read on
            // this path.
            return RebindStepResult.Refused(manifest.RebindsTotal);
        }

        IReadOnlyList<ManifestRebind> rebinds = manifest.Rebinds ?? Array.Empty<ManifestRebind>();
        int total = rebinds.Count;
        // An empty table with a non-None verdict also returns None(0) without touching the marker
        // or the file.
        if (total == 0)
        {
            return RebindStepResult.None(0);
        }

        string markerPath = Path.Combine(_layout.State, MarkerFileName);
        Dictionary<string, string>? marker = ReadMarker(markerPath);
        if (marker is null)
        {
            // ReadMarker has already logged why the marker could not be used, so only the summary
            // line follows.
            return Finish(RebindStepResult.Refused(total));
        }

        // The marker may hold ids that are not in the current table; they are not counted here but
        // are carried over when the marker is rewritten.
        var marked = new HashSet<string>(marker.Keys);

        // Все строки решены в прошлый проход — файл настроек не читается.
        int done = rebinds.Count(r => marked.Contains(r.Id));
        // Example: table rows a, b, c and a marker holding a, b and c give done = 3 = total, so
        // the result is Ok with Done 3, every other count 0 and FileWritten false.
        if (done == total)
        {
            return Finish(new RebindStepResult(total, done, 0, 0, 0, 0, 0, 0, false, RebindVerdict.Ok));
        }

        string options = Path.Combine(_layout.Instance, "options.txt");
        // The options path is checked against the Instance folder, while the marker and copy paths
        // are checked against Root.
        if (!SyncExecutor.IsPlainPath(_layout.Instance, options))
        {
            return Refuse(total, "по дороге к файлу настроек ссылка на другую папку");
        }

        byte[] current;
        try
        {
            current = ReadOrNull(options, OptionsTxtRebinder.MaxBytes, out string? why)!;
            if (why is not null)
            {
                return Refuse(total, why);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Refuse(total, "файл настроек не читается (" + e.GetType().Name + ")");
        }

        // The marked set is passed so Apply can tell earlier-settled rows apart; later steps treat
        // Already outcomes as those rows.
        RebindApplyResult applied = OptionsTxtRebinder.Apply(current, rebinds, marked);
        if (applied.Verdict == RebindVerdict.Refused)
        {
            return Refuse(total, applied.RefuseReason ?? "файл настроек не разобран");
        }

        int changed = applied.Count(RebindOutcome.Changed);
        bool written = false;
        RebindVerdict verdict = RebindVerdict.Ok;
        // Nothing is written unless Apply produced new bytes and at least one row is Changed.
        // Outcomes such as Personal or Absent alone leave the file untouched but still reach the
        // marker below.
        if (applied.NewBytes is not null && changed > 0)
        {
            // Сначала копия прежнего файла.
            string firstId = rebinds.First(r => !marked.Contains(r.Id)).Id;
            if (!SaveCopy(Path.Combine(_layout.State, CopyPrefix + firstId), current))
            {
                // Без копии запись не делается.
                return Finish(RebindStepResult.Refused(total));
            }

            // WriteAsync retries only while the move fails with IOException; cancellation during
            // its pause leaves ApplyAsync as an exception.
            written = await WriteAsync(options, applied.NewBytes, ct).ConfigureAwait(false);
            if (!written)
            {
                // After a failed write FileWritten stays false and the marker is not updated, so
                // every row is tried again next launch.
                verdict = RebindVerdict.Refused;
            }
            else if (!Judge(options, applied, rebinds, marked))
            {
                // Записанное не сходится с ожидаемым — перенос не засчитан, отметка не пишется.
                _log.Error("ПЕРЕНОС КЛАВИШ НЕ ВСТАЛ: options.txt после записи не сходится с таблицей пака (MISMATCH) — напиши Тимофею");
                verdict = RebindVerdict.Mismatch;
            }
        }

        // Done is filled from the Already count, that is, rows settled by an earlier run.
        var result = new RebindStepResult(
            total,
            applied.Count(RebindOutcome.Already),
            changed,
            applied.Count(RebindOutcome.AlreadyNew),
            applied.Count(RebindOutcome.Personal),
            applied.Count(RebindOutcome.Absent),
            applied.Count(RebindOutcome.Fresh),
            applied.Count(RebindOutcome.Busy),
            written,
            verdict);

        // Both Refused and Mismatch leave the marker as it was.
        if (verdict != RebindVerdict.Ok)
        {
            return Finish(result);
        }

        // Строки, решённые раньше, в отметке уже есть.
        List<RebindOutcomeRow> fresh = applied.Outcomes
            .Where(o => o.Outcome != RebindOutcome.Already)
            .ToList();
        // When fresh is empty nothing is written and the result stays Ok.
        if (fresh.Count > 0 && !WriteMarker(markerPath, marker, fresh))
        {
            // Клавиши уже встали; сбой записи только вернёт строки на следующий запуск.
            return Finish(result with { Verdict = RebindVerdict.Refused });
        }

        return Finish(result);
    }

    /// <summary>
    /// Used for refusals found before any write: logs the reason, then the summary line.
    /// </summary>
    private RebindStepResult Refuse(int total, string why)
    {
        _log.Warn("перенос клавиш: файл настроек не тронут — " + why + "; «Играть» продолжается");
        return Finish(RebindStepResult.Refused(total));
    }

    private RebindStepResult Finish(RebindStepResult r)
    {
        _log.Info("перенос клавиш: всего " + I(r.Total) + ", решено раньше " + I(r.Done) + ", переставлено " + I(r.Changed) + ", уже стояло " + I(r.AlreadyNew) + ", личных " + I(r.Personal) + ", нет строки " + I(r.Absent) + ", свежая установка " + I(r.Fresh) + ", занято " + I(r.Busy) + ", файл записан " + (r.FileWritten ? "1" : "0") + ", итог " + r.VerdictText);
        return r;
    }

    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    // ——— отметка ———————————————————————————————————————

    /// <summary>
    /// Пусто — отметки нет (или испорченная отложена рядом). <c>null</c> — отметка есть, но читать её
    /// нельзя (каталог, ссылка на другую папку, не открывается): перенос пропускается.
    /// </summary>
    private Dictionary<string, string>? ReadMarker(string path)
    {
        // Every null return below leaves the step refused for this run only; the marker file
        // itself is not changed.
        if (!SyncExecutor.IsPlainPath(_layout.Root, path))
        {
            _log.Warn("перенос клавиш: по дороге к отметке ссылка на другую папку — перенос пропущен");
            return null;
        }

        byte[] bytes;
        try
        {
            if (Directory.Exists(path))
            {
                _log.Warn("перенос клавиш: на месте отметки каталог — перенос пропущен");
                return null;
            }

            var info = new FileInfo(path);
            if (info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0))
            {
                _log.Warn("перенос клавиш: отметка — ссылка — перенос пропущен");
                return null;
            }

            if (!info.Exists)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // A marker above MaxMarkerBytes is not read; its bytes count as empty, so it is
            // handled like unparsable content and moved aside below, the same as a zero-length
            // file.
            bytes = info.Length > MaxMarkerBytes ? Array.Empty<byte>() : File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("перенос клавиш: отметка не читается (" + e.GetType().Name + ") — перенос пропущен, повтор на следующем запуске");
            return null;
        }

        Dictionary<string, string>? parsed = bytes.Length == 0 ? null : ParseMarker(bytes);
        if (parsed is not null)
        {
            return parsed;
        }

        // Испорченная отметка откладывается рядом, сверка идёт по значениям.
        try
        {
            // overwrite: true replaces an earlier .bad file, so only the latest broken marker is
            // kept. The empty map returned afterwards makes every row be judged again from
            // options.txt.
            File.Move(path, path + ".bad", overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("перенос клавиш: испорченная отметка не откладывается (" + e.GetType().Name + ") — перенос пропущен");
            return null;
        }

        _log.Warn("отметка переносов испорчена — отложена рядом, сверка по значениям");
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Разбор отметки: ровно два поля, <c>schema</c> = 1 и <c>ids</c> — объект «имя строки → код итога».
    /// Любое отклонение (лишние поля, имя длиннее 64, неизвестный код, дубль имени) — <c>null</c>.
    /// </summary>
    internal static Dictionary<string, string>? ParseMarker(byte[] bytes)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(bytes);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            List<string> names = root.EnumerateObject().Select(p => p.Name).ToList();
            // Exactly two names are allowed, so any extra field rejects the marker, as does a
            // repeated top-level key, which also counts toward the two.
            if (names.Count != 2 || !names.Contains("schema") || !names.Contains("ids"))
            {
                return null;
            }

            JsonElement schema = root.GetProperty("schema");
            // The raw-text check accepts only the literal 1, so any other spelling of the number
            // is rejected even when it reads as the integer 1.
            if (schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out int v) || v != 1 || schema.GetRawText() != "1")
            {
                return null;
            }

            JsonElement ids = root.GetProperty("ids");
            if (ids.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JsonProperty p in ids.EnumerateObject())
            {
                // Each id must meet the manifest's own length limit and pattern and hold a known
                // code. TryAdd fails on a repeated id, so a single duplicate rejects the whole
                // marker.
                if (p.Name.Length > ManifestRebind.MaxIdLength || !ManifestRebind.IdRegex().IsMatch(p.Name)
                    || p.Value.ValueKind != JsonValueKind.String
                    || Array.IndexOf(MarkerOutcomes, p.Value.GetString()) < 0
                    || !map.TryAdd(p.Name, p.Value.GetString()!))
                {
                    return null;
                }
            }

            return map;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private bool WriteMarker(string path, Dictionary<string, string> old, IReadOnlyList<RebindOutcomeRow> fresh)
    {
        // The draft sits beside the marker; the finally block deletes it on every exit.
        string tmp = path + ".jn-tmp";
        try
        {
            if (!SyncExecutor.IsPlainPath(_layout.Root, path) || Directory.Exists(path) || IsLink(path))
            {
                _log.Warn("перенос клавиш: отметка не пишется (ссылка или каталог на пути)");
                return false;
            }

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteNumber("schema", 1);
                w.WriteStartObject("ids");
                // Old entries go first, then fresh rows whose id is not already present. Skipping
                // existing ids keeps the object free of duplicate names, which ParseMarker would
                // reject, and means an earlier outcome wins over a new one for the same id.
                foreach ((string id, string outcome) in old)
                {
                    w.WriteString(id, outcome);
                }

                foreach (RebindOutcomeRow o in fresh)
                {
                    if (!old.ContainsKey(o.Id))
                    {
                        w.WriteString(o.Id, Code(o.Outcome));
                    }
                }

                w.WriteEndObject();
                w.WriteEndObject();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!WriteDraft(tmp, ms.ToArray()))
            {
                _log.Warn("перенос клавиш: черновик отметки — ссылка или каталог, отметка не пишется");
                return false;
            }

            // The move with overwrite replaces the old marker in a single step.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("перенос клавиш: отметка не записалась (" + e.GetType().Name + ") — повтор на следующем запуске");
            return false;
        }
        finally
        {
            DeleteQuiet(tmp);
        }
    }

    /// <summary>
    /// Already has no code and throws here; ApplyAsync passes only outcomes filtered to exclude it.
    /// </summary>
    private static string Code(RebindOutcome o) => o switch
    {
        RebindOutcome.Changed => "CHANGED",
        RebindOutcome.AlreadyNew => "ALREADY_NEW",
        RebindOutcome.Personal => "PERSONAL",
        RebindOutcome.Busy => "BUSY",
        RebindOutcome.Absent => "ABSENT",
        RebindOutcome.Fresh => "FRESH",
        _ => throw new ArgumentOutOfRangeException(nameof(o)),
    };

    /// <summary>
    /// Копия пишется один раз: если она уже есть, её не трогают. Ссылка или каталог на пути — копии нет,
    /// перенос пропускается.
    /// </summary>
    private bool SaveCopy(string copy, byte[] bytes)
    {
        string tmp = copy + ".jn-tmp";
        try
        {
            // Both the copy and its draft are checked for links and directories before anything is
            // written.
            if (!SyncExecutor.IsPlainPath(_layout.Root, copy) || Directory.Exists(copy)
                || IsLink(copy) || IsLink(tmp) || Directory.Exists(tmp))
            {
                _log.Warn("перенос клавиш: копия настроек не кладётся (ссылка или каталог на пути) — перенос пропущен");
                return false;
            }

            // An existing copy is kept, so the content from before the first write survives later
            // retries and runs.
            if (File.Exists(copy))
            {
                return true;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            if (!WriteDraft(tmp, bytes))
            {
                _log.Warn("перенос клавиш: копия настроек не кладётся (ссылка или каталог на пути) — перенос пропущен");
                return false;
            }

            // The move has no overwrite: if a copy appears between the check and the move, it
            // throws IOException, which is caught and returns false.
            File.Move(tmp, copy);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("перенос клавиш: копия настроек не легла (" + e.GetType().Name + ") — перенос пропущен");
            return false;
        }
        finally
        {
            DeleteQuiet(tmp);
        }
    }

    /// <summary>
    /// Сверка после записи: файл перечитывается и должен совпасть байт в байт с записанным, а таблица,
    /// применённая к нему заново, должна показать каждую переставленную строку как уже стоящую.
    /// </summary>
    private bool Judge(
        string options,
        RebindApplyResult applied,
        IReadOnlyList<ManifestRebind> rebinds,
        IReadOnlySet<string> marked)
    {
        try
        {
            byte[]? now = ReadOrNull(options, OptionsTxtRebinder.MaxBytes, out string? why);
            // The reread must match the written bytes exactly before the table is applied again.
            if (why is not null || now is null || !now.AsSpan().SequenceEqual(applied.NewBytes!))
            {
                return false;
            }

            RebindApplyResult after = OptionsTxtRebinder.Apply(now, rebinds, marked);
            if (after.Verdict != RebindVerdict.Ok)
            {
                return false;
            }

            Dictionary<string, RebindOutcome> current = after.Outcomes.ToDictionary(o => o.Id, o => o.Outcome, StringComparer.Ordinal);
            // Example: rows a Changed and b Personal; after rereading, a must come back
            // AlreadyNew, and b is not checked. A Changed row missing from the new outcomes counts
            // as a mismatch.
            return applied.Outcomes.Where(o => o.Outcome == RebindOutcome.Changed)
                .All(o => current.TryGetValue(o.Id, out RebindOutcome outcomeNow) && outcomeNow == RebindOutcome.AlreadyNew);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Только обычный файл: каталог, ссылка или слишком большой файл — отказ с причиной;
    // файла нет — null без причины.
    private static byte[]? ReadOrNull(string full, long maxBytes, out string? why)
    {
        why = null;
        // The checks run in a fixed order: directory, link, absence, then size.
        if (Directory.Exists(full))
        {
            why = "на месте файла каталог";
            return null;
        }

        var info = new FileInfo(full);
        if (info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0))
        {
            why = "файл — ссылка (точка повторного разбора)";
            return null;
        }

        if (!info.Exists)
        {
            return null;
        }

        if (info.Length > maxBytes)
        {
            // Integer division: with OptionsTxtRebinder.MaxBytes the message says 1 MiB.
            why = "файл больше " + (maxBytes / 1024 / 1024) + " МиБ";
            return null;
        }

        return File.ReadAllBytes(full);
    }

    /// <summary>
    /// Запись через черновик рядом и перемещение; пока файл занят — повтор с паузой, до
    /// <see cref="MoveAttempts"/> попыток. Черновик — ссылка или каталог: запись не делается.
    /// </summary>
    private async Task<bool> WriteAsync(string full, byte[] bytes, CancellationToken ct)
    {
        string tmp = full + ".jn-tmp";
        // With MoveAttempts 3 and MovePause 300 ms, a file that stays busy gets three draft writes
        // and moves, each followed by a 300 ms pause, about 0.9 s of waiting before the final
        // error.
        for (int attempt = 1; attempt <= MoveAttempts; attempt++)
        {
            try
            {
                if (!WriteDraft(tmp, bytes))
                {
                    _log.Error("перенос клавиш: черновик файла настроек — ссылка или каталог, запись не встала");
                    return false;
                }

                _mover.Move(tmp, full);
                return true;
            }
            catch (IOException)
            {
            }
            finally
            {
                // After a successful move the draft no longer exists, and DeleteQuiet only deletes
                // a file that is present.
                DeleteQuiet(tmp);
            }

            await _delay(MovePause, ct).ConfigureAwait(false);
        }

        _log.Error("перенос клавиш не встал — файл настроек занят после всех попыток; настройки не тронуты");
        return false;
    }

    private static bool WriteDraft(string tmp, byte[] bytes)
    {
        // A link or directory at the draft path blocks the write. A leftover regular draft is
        // deleted and created again.
        if (IsLink(tmp) || Directory.Exists(tmp))
        {
            return false;
        }

        if (File.Exists(tmp))
        {
            File.Delete(tmp); // остался от прошлого прохода
        }

        // CreateNew with FileShare.None throws IOException if a file reappears at the draft path.
        // Flushing to disk puts the bytes on disk before the caller moves the draft into place.
        using var writer = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        writer.Write(bytes);
        writer.Flush(flushToDisk: true);
        return true;
    }

    private static bool IsLink(string path)
    {
        var info = new FileInfo(path);
        // LinkTarget covers symbolic links, and the ReparsePoint attribute covers other reparse
        // points on an existing file.
        return info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0);
    }

    private static void DeleteQuiet(string path)
    {
        try
        {
            // Links are left in place; only a plain existing file is deleted.
            if (File.Exists(path) && !IsLink(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // мусор тмп-файла не дороже «Играть»
        }
    }
}
