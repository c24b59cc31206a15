/*
 * Carries sync progress, counters and the final result. SyncResult turns its outcome into a fixed
 * report code for the launcher's reference file.
 */
namespace Melrotec.Core.Sync;

/// <summary>
/// Done counts finished units out of Total for the current stage.
/// </summary>
public sealed record SyncProgress(SyncStage Stage, int Done, int Total);

public sealed class SyncStats
{
    public int Files { get; set; }
    public int ObjectsDownloaded { get; set; }
    public int ToolsDownloaded { get; set; }
    public int ToolsOk { get; set; }
    public int PersonalKept { get; set; }
    /// <summary>
    /// Starts at -1 until a rehash time is recorded.
    /// </summary>
    public long RehashMs { get; set; } = -1;
    /// <summary>
    /// New, Changed, Corrupt and Deleted are get-only lists, so they are filled in place and never
    /// replaced.
    /// </summary>
    public List<string> New { get; } = [];
    public List<string> Changed { get; } = [];
    public List<string> Corrupt { get; } = [];
    public List<string> Deleted { get; } = [];
}

public sealed record InstalledCheck(bool Whole, string? InstalledVersion, long RehashMs);

public sealed record SyncResult(SyncOutcome Outcome, string? Version, string Text, SyncStats Stats)
{
    /// <summary>
    /// In ReportValue below, any outcome not listed, including values outside the enum, reports as
    /// RELOGIN.
    /// </summary>
    public bool TokenRefreshed { get; init; }

    /// <summary>Канонический код исхода для справочного файла лаунчера игры — закрытый набор, который код лаунчера понимает</summary>
    public string ReportValue => Outcome switch
    {
        SyncOutcome.LocalLink => "LOCAL_LINK",
        SyncOutcome.Ok => "OK",
        SyncOutcome.StoreDownPlayedInstalled => "STORE_DOWN_PLAYED_INSTALLED",
        SyncOutcome.StoreDownNoInstall => "STORE_DOWN_NO_INSTALL",
        SyncOutcome.TooOld => "TOO_OLD",
        SyncOutcome.Refused => "REFUSED",
        SyncOutcome.DoorRejected => "DOOR_REJECTED",
        _ => "RELOGIN",
    };

    /// <summary>
    /// Shows only Outcome and Version, leaving Text and Stats out of the string.
    /// </summary>
    public override string ToString() =>
        "SyncResult { Outcome = " + Outcome.ToString() + ", Version = " + Version + " }";
}
