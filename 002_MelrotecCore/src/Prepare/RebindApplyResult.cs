namespace Melrotec.Core.Prepare;

/// <summary>
/// Что дал проход по mixin-config: новые байты файла, исходы по записям,
/// вердикт и, когда проход отказался, — причина.
/// </summary>
/// <param name="NewBytes">
/// Новое содержимое файла, если есть что менять; иначе <see langword="null"/>.
/// </param>
/// <param name="Outcomes">По строке на каждую запись mixins.</param>
/// <param name="Verdict">Положение списка <c>mixins</c> после прохода.</param>
/// <param name="RefuseReason">Причина отказа, иначе <see langword="null"/>.</param>
public sealed record RebindApplyResult(
    byte[]? NewBytes, IReadOnlyList<RebindOutcomeRow> Outcomes,
    RebindVerdict Verdict, string? RefuseReason)
{
    /// <summary>Сколько записей с этим исходом.</summary>
    public int Count(RebindOutcome outcome)
        => Outcomes.Count(o => o.Outcome == outcome);
}

/// <summary>Одна запись прохода и её исход.</summary>
public sealed record RebindOutcomeRow(string Id, RebindOutcome Outcome);
