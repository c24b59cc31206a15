namespace Melrotec.Core.Prepare;

/// <summary>итог переноса чужих модов в мод-бак.
/// Отчёт о проходе по верхнему уровню <c>mods</c>: что вынесли,
/// сколько не вышло и был ли отказ.
/// </summary>
/// <param name="Moved">
/// Что вынесли: имя внутри <c>mods</c> и имя, под которым оно легло в
/// <c>mods.bak</c>.
/// </param>
/// <param name="Failed">
/// Сколько осталось в <c>mods</c>: файл занят после попыток, нет
/// свободного имени или проход отказался.
/// </param>
/// <param name="Refused">
/// <c>mods</c> или <c>mods.bak</c> указывает на другую папку либо
/// <c>mods.bak</c> не создать: не унесено ничего.
/// </param>
public sealed record ModsBakResult(
    IReadOnlyList<(string Name, string Target)> Moved,
    int Failed, bool Refused)
{
    /// <summary>Проходить нечего.
    /// This is a single shared instance with an empty list; it serves as the result when the step
    /// fails and nothing was moved.
    /// </summary>
    public static ModsBakResult Nothing { get; } =
        new(Array.Empty<(string, string)>(), 0, false);
}
