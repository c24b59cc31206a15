namespace Melrotec.Core.Contract;

/// <summary>Результат разбора массивов перепривязки.</summary>
public sealed record RebindsParse(
    RebindsVerdict Verdict,
    IReadOnlyList<ManifestRebind> Rows,
    int Total,
    string Reason);
