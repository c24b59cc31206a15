namespace Melrotec.Core.Prepare;

/// <summary>Итог одной клавиши.</summary>
public sealed record KeyResult(Melrotec.Core.Contract.ManifestKey Key, KeyOutcome Outcome);

/// <summary>Итог подмены: новый текст файла, итог каждой клавиши и причина отказа.</summary>
public sealed record KeyApplyResult(string? NewText, IReadOnlyList<KeyResult> Keys, string? RefuseReason)
{
    /// <summary>
    /// Refusal depends only on RefuseReason, and NewText may be null even when not refused.
    /// </summary>
    public bool Refused => RefuseReason is not null;

    public int Count(KeyOutcome o) => Keys.Count(k => k.Outcome == o);

    /// <summary>
    /// Keys that ended AddedToSection, SectionAdded or FileCreated all count as added. Every other outcome
    /// does not.
    /// </summary>
    public int Added => Keys.Count(k => k.Outcome is KeyOutcome.AddedToSection or KeyOutcome.SectionAdded or KeyOutcome.FileCreated);
}
