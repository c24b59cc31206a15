namespace Melrotec.Core.Logs;

/// <summary>Лимиты архива логов: размеры в байтах и число дней журналов лаунчера.</summary>
public sealed record LogBundleLimits(
    long MaxZipBytes = 7_800_000,
    int LatestTailBytes = 3 * 1024 * 1024,
    int DebugTailBytes = 2 * 1024 * 1024,
    int CrashMaxBytes = 1024 * 1024,
    int HsErrMaxBytes = 1024 * 1024,
    int LauncherLogMaxBytes = 1024 * 1024,
    int SmallMaxBytes = 256 * 1024,
    int LauncherDays = 3)
{
    /// <summary>
    /// Shared instance of the defaults; with a record, changed limits come from a with-copy, not
    /// from editing this one.
    /// </summary>
    public static LogBundleLimits Default { get; } = new();
}
