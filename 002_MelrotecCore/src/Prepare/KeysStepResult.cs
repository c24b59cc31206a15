namespace Melrotec.Core.Prepare;

/// <summary>
/// исход ступени ключей пака (<see cref="KeyApplyStep"/>). <see cref="VerdictText"/> —
/// итог заглавными.
/// </summary>
public sealed record KeysStepResult(
    int Total,
    int Set,
    int Already,
    int Added,
    int Refused,
    int Skipped,
    bool FileWritten,
    KeysVerdict Verdict)
{
    /// <summary>нечего делать — нейтральный пустой итог.</summary>
    public static KeysStepResult Empty(int skipped = 0) =>
        new(0, 0, 0, 0, 0, skipped, false, KeysVerdict.None);

    /// <summary>
    /// Any verdict not listed, including None, prints as NONE.
    /// </summary>
    public string VerdictText => Verdict switch
    {
        KeysVerdict.Ok => "OK",
        KeysVerdict.Refused => "REFUSED",
        KeysVerdict.Mismatch => "MISMATCH",
        _ => "NONE",
    };
}
