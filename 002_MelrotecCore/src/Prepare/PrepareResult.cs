/*
 * Bundles what each preparation step returned and flattens it into key/value pairs for
 * last-run.log. The mods, keys and memory results are required. The rebind, hsperfdata and
 * crash-report results may be null; they are swapped for empty results, so every key is still
 * written, with zero counts. WriteTo pushes the pairs into a RunReport one at a time.
 */
using Melrotec.Core.Log;

namespace Melrotec.Core.Prepare;

/// <summary>
/// Итог подготовки сборки. Пишется в last-run.log — начало диагноза.
/// </summary>
public sealed record PrepareResult(
    ModsBakResult Mods,
    KeysStepResult Keys,
    Melrotec.Core.Memory.MemoryChoice Memory,
    RebindStepResult? Rebind = null,
    HsCleanResult? Hsperf = null,
    HsErrScrubResult? HsErr = null)
{
    /// <summary>
    /// These forward to Memory, so callers can read the chosen limits without reaching into
    /// MemoryChoice.
    /// </summary>
    public int MaxRamMb => Memory.MaxRamMb;
    public bool LowRam => Memory.LowRam;
    public bool CloseBrowser => Memory.CloseBrowser;

    /// <summary>Все строки подготовки разом — для last-run.log.</summary>
    public IReadOnlyList<(string Key, string Value)> ReportLines() =>
    [
        ("KEYS_TOTAL", I(Keys.Total)), ("KEYS_SET", I(Keys.Set)), ("KEYS_ALREADY", I(Keys.Already)),
        ("KEYS_ADDED", I(Keys.Added)), ("KEYS_REFUSED", I(Keys.Refused)), ("KEYS_SKIPPED", I(Keys.Skipped)),
        ("KEYS_FILE_WRITTEN", Keys.FileWritten ? "1" : "0"), ("KEYS_VERDICT", Keys.VerdictText),
        ("REBIND_TOTAL", I(RebindOrNone.Total)), ("REBIND_DONE", I(RebindOrNone.Done)),
        ("REBIND_CHANGED", I(RebindOrNone.Changed)), ("REBIND_ALREADY", I(RebindOrNone.AlreadyNew)),
        ("REBIND_PERSONAL", I(RebindOrNone.Personal)), ("REBIND_ABSENT", I(RebindOrNone.Absent)),
        ("REBIND_FRESH", I(RebindOrNone.Fresh)), ("REBIND_BUSY", I(RebindOrNone.Busy)),
        ("REBIND_FILE_WRITTEN", RebindOrNone.FileWritten ? "1" : "0"),
        ("REBIND_VERDICT", RebindOrNone.VerdictText),
        ("HSPERF_FOUND", I(HsperfOrNone.Found)), ("HSPERF_DELETED", I(HsperfOrNone.Deleted)),
        ("HSPERF_KEPT", I(HsperfOrNone.Kept)), ("HSPERF_FAILED", I(HsperfOrNone.Failed)),
        ("HSERR_FOUND", I(HsErrOrNone.Found)), ("HSERR_SCRUBBED", I(HsErrOrNone.Scrubbed)),
        ("HSERR_FAILED", I(HsErrOrNone.Failed)),
        ("MODS_MOVED", I(Mods.Moved.Count)), ("MODS_MOVE_FAILED", I(Mods.Failed)),
        ("RAM_GB", I(Memory.RamGb)), ("MEM_SOURCE", Memory.Source), ("MEM_LOW_RAM", Memory.LowRam ? "1" : "0"),
        ("XMX_MB", I(Memory.MaxRamMb))
    ];

    /// <summary>
    /// A skipped rebind step gives RebindStepResult.None(0) instead, so every REBIND_* key is still
    /// written and nothing dereferences null.
    /// </summary>
    private RebindStepResult RebindOrNone => Rebind ?? RebindStepResult.None(0);

    /// <summary>
    /// With no cleanup run, all four HSPERF_* values come out as "0".
    /// </summary>
    private HsCleanResult HsperfOrNone => Hsperf ?? HsCleanResult.Nothing;

    private HsErrScrubResult HsErrOrNone => HsErr ?? HsErrScrubResult.Nothing;

    /// <summary>
    /// Invariant culture keeps the report text independent of the machine's locale.
    /// </summary>
    private static string I(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Записать все строки отчёта в <paramref name="report"/>. Отказ отчёта по ключу пишется в журнал
    /// и не прерывает запись остальных строк.
    /// </summary>
    public void WriteTo(RunReport report, LauncherLog log)
    {
        // ReportLines builds a fresh list on each call, and pairs are sent in its fixed order.
        foreach (var (key, value) in ReportLines())
        {
            // Only ArgumentException is caught here; any other exception leaves WriteTo with the
            // earlier keys already set.
            try { report.Set(key, value); }
            catch (ArgumentException e)
            {
                log.Error($"отчёт last-run отказал ключу {key}", e);
            }
        }
    }
}
