namespace Melrotec.Core.Prepare;

/// <summary>итог переноса чужих модов в мод-бак. <paramref name="Moved"/> — пары
/// (файл, откуда).</summary>
public sealed record ModsBakResult(
    System.Collections.Generic.IReadOnlyList<(string File, string Source)> Moved,
    int Failed,
    bool Refused)
{
    /// <summary>
    /// This is a single shared instance with an empty list; it serves as the result when the step
    /// fails and nothing was moved.
    /// </summary>
    public static ModsBakResult Nothing { get; } =
        new(System.Array.Empty<(string, string)>(), 0, false);
}
