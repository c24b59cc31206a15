using Melrotec.Core.Contract;

namespace Melrotec.Core.Prepare;

/// <summary>
/// Итог страницы управления: счётчики по исходам перебинда, отметка о
/// записи файла и вердикт — в одном месте, чтобы клиент не собирал эту
/// строку сам.
/// </summary>
public sealed record RebindStepResult(
    int Total,
    int Done,
    int Changed,
    int AlreadyNew,
    int Personal,
    int Absent,
    int Fresh,
    int Busy,
    bool FileWritten,
    RebindVerdict Verdict
)
{
    /// <summary>
    /// All counters are zero and FileWritten false; total is kept so the page can still show how
    /// many rebinds there were.
    /// </summary>
    public static RebindStepResult None(int total = 0) => new(total, 0, 0, 0, 0, 0, 0, 0, false, RebindVerdict.None);

    public static RebindStepResult Refused(int total) => new(total, 0, 0, 0, 0, 0, 0, 0, false, RebindVerdict.Refused);

    /// <summary>
    /// Any verdict without an explicit case, including None, is shown as "NONE".
    /// </summary>
    public string VerdictText => Verdict switch
    {
        RebindVerdict.Ok => "OK",
        RebindVerdict.Refused => "REFUSED",
        RebindVerdict.Mismatch => "MISMATCH",
        _ => "NONE",
    };
}
