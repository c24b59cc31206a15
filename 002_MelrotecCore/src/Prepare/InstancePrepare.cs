using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Memory;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Prepare;

/// <summary>
/// подготовка между "Играть" и запуском игры.
///
/// порядок: мод-бак ▸ ключи пака ▸ клавиши игры ▸ hsperfdata ▸ аварийные отчёты JVM ▸ память.
/// Ни один шаг не роняет запуск: его исключение (кроме отмены) ловится и пишется в журнал,
/// а шаг получает пустой или отказной итог.
/// </summary>
public sealed class InstancePrepare
{
    public const string TextPreparing = "Готовлю настройки…";

    private readonly GameLayout _layout;
    private readonly IPhysicalMemory _memory;
    private readonly Func<int?> _chosenGb;
    private readonly LauncherLog _log;
    private readonly ModsBakMover _mods;
    private readonly KeyApplyStep _keys;
    private readonly RebindStep _rebinds;
    private readonly HsperfCleaner _hsperf;
    private readonly HsErrScrubber _hsErr;

    public InstancePrepare(
        GameLayout layout,
        IPhysicalMemory memory,
        Func<int?> chosenGb,
        LauncherLog? log = null,
        ModsBakMover? mods = null,
        KeyApplyStep? keys = null,
        RebindStep? rebinds = null,
        HsperfCleaner? hsperf = null,
        HsErrScrubber? hsErr = null)
    {
        _layout = layout;
        _memory = memory;
        _chosenGb = chosenGb;
        _log = log ?? LauncherLog.None;
        // ступени по умолчанию строятся от той же раскладки игры и того же журнала
        _mods = mods ?? new ModsBakMover(layout, _log);
        _keys = keys ?? new KeyApplyStep(layout.Instance, _log);
        _rebinds = rebinds ?? new RebindStep(layout, _log);
        _hsperf = hsperf ?? new HsperfCleaner(layout, log: _log);
        _hsErr = hsErr ?? new HsErrScrubber(_log);
    }

    /// <summary>
    /// один проход подготовки. Установленный манифест берётся из состояния синхронизации;
    /// его нет или он не читается — чужие моды и ключи пропускаются.
    /// </summary>
    public async Task<PrepareResult> RunAsync(CancellationToken ct)
    {
        // установленный манифест — общий источник для мод-бака, ключей и клавиш
        Manifest? manifest = null;
        // A broken or unreadable sync state must not stop the start, so the manifest simply stays
        // null and the later steps fall back to their own empty handling.
        try
        {
            manifest = new SyncState(_layout.State).LoadInstalled()?.Manifest;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("подготовка: установленный манифест не прочитан (" + e.GetType().Name + ")");
        }

        if (manifest == null)
        {
            _log.Warn("подготовка: установленной версии пака нет — чужие моды и ключи пропущены");
        }

        // мод-бак: ошибка пишется в журнал, итог — пустой, остальные шаги идут дальше
        ModsBakResult mods;
        try
        {
            // Every step receives the same manifest, possibly null; each step decides for itself
            // what null means instead of this method skipping it.
            mods = await _mods.RunAsync(manifest, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("подготовка: перенос чужих модов упал — играем дальше", e);
            mods = ModsBakResult.Nothing;
        }

        // ключи пака: при падении все ключи манифеста считаются отказом
        KeysStepResult keys;
        try
        {
            keys = await _keys.ApplyAsync(manifest, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("подготовка: ключи пака не применились — играем дальше", e);
            // A failed key step reports all of the manifest's keys as refused, so Refused equals
            // Total; with no keys, the verdict stays None rather than Refused.
            var total = manifest?.Keys.Count ?? 0;
            keys = new KeysStepResult(total, 0, 0, 0, total, manifest?.KeysSkipped ?? 0, false,
                total > 0 ? KeysVerdict.Refused : KeysVerdict.None);
        }

        // клавиши игры (options.txt)
        RebindStepResult rebinds;
        try
        {
            rebinds = await _rebinds.ApplyAsync(manifest, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("подготовка: перенос клавиш упал (" + e.GetType().Name + ") — играем дальше");
            // Rebinds are also counted as refused in full, using the manifest's own total.
            rebinds = RebindStepResult.Refused(manifest?.RebindsTotal ?? 0);
        }

        // hsperfdata
        HsCleanResult hs;
        try
        {
            hs = _hsperf.Clean(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("подготовка: уборка hsperfdata упала (" + e.GetType().Name + ") — играем дальше");
            hs = HsCleanResult.Nothing;
        }

        // hs_err_pid*.log в папках журналов, игры и временных файлов
        HsErrScrubResult hsErr;
        try
        {
            // The scrub does not take the token, so cancellation cannot stop it partway through;
            // only the steps before it can throw OperationCanceledException.
            hsErr = _hsErr.Scrub(new[] { _layout.Logs, _layout.Instance, _layout.Tmp });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Error("подготовка: вычистка аварийных отчётов JVM упала (" + e.GetType().Name + ") — играем дальше");
            hsErr = HsErrScrubResult.Nothing;
        }

        // память: объём ОЗУ не узнать — берётся самая осторожная строка таблицы
        ulong? mem = null;
        // When the RAM size is unknown, mem stays null, and ForBytes is given null rather than
        // zero so it can pick the cautious row.
        try { mem = _memory.TotalBytes(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("подготовка: объём ОЗУ не узнать (" + e.GetType().Name + ") — беру самую осторожную строку таблицы");
        }

        // The user's chosen size is read only here, at the moment of the run, so a change made
        // after construction still counts.
        var choice = MemoryPlan.ForBytes(mem, _chosenGb());
        _log.Info("память игре: " + MemoryPlan.Describe(choice));
        return new PrepareResult(mods, keys, choice, rebinds, hs, hsErr);
    }
}
