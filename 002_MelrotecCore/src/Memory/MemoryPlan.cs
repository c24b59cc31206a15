using System;
using System.Globalization;

namespace Melrotec.Core.Memory;

/// <summary>
/// Итог выбора памяти. <c>RamGb = 0</c> значит, что объём ОЗУ неизвестен.
/// Ползунок ходит в пределах <c>[MinGb ; MaxGb]</c>, где <c>MaxGb = max(Ram − запас, Default)</c>.
/// Всегда выполняется <c>Default ≤ Max</c>.
/// </summary>
public sealed record MemoryChoice(
    int RamGb,
    int DefaultGb,
    int MinGb,
    int MaxGb,
    int Gb,
    bool Auto,
    bool LowRam,
    bool CloseBrowser)
{
    /// <summary>Выбранный объём в МиБ.</summary>
    public int MaxRamMb => Gb * 1024;

    /// <summary>Источник значения для журнала.</summary>
    public string Source => Auto ? "AUTO" : "CHOSEN";
}

/// <summary>
/// Детерминированный выбор памяти для игры по объёму ОЗУ и по выбору игрока.
/// </summary>
public static class MemoryPlan
{
    /// <summary>Нижняя граница ползунка в ГБ.</summary>
    public const int SliderMinGb = 2;

    /// <summary>Шаг ползунка в ГБ.</summary>
    public const int SliderStepGb = 1;

    /// <summary>Запас ОЗУ в ГБ, который остаётся системе и другим программам.</summary>
    public const int SystemReserveGb = 3;

    /// <summary>Значение <c>RamGb</c> для случая, когда объём ОЗУ неизвестен.</summary>
    public const int UnknownRamGb = 0;

    /// <summary>
    /// Shown when RAM is under 8 GB, including unknown RAM (0).
    /// </summary>
    public const string TextLowRam =
        "У тебя мало памяти — сервер тяжёлый, возможны вылеты. "
        + "Закрой браузер и другие программы";

    /// <summary>
    /// Shown for 8 to 11 GB RAM after rounding.
    /// </summary>
    public const string TextCloseBrowser =
        "Памяти впритык — перед игрой закрой браузер";

    /// <summary>
    /// Переводит байты в целые ГБ. Половина округляется от нуля
    /// (<c>MidpointRounding.AwayFromZero</c>), а не к чётному. Результат не больше
    /// <c>int.MaxValue</c>.
    /// </summary>
    public static int RoundGb(ulong bytes) =>
        (int)Math.Min(int.MaxValue, Math.Round(bytes / (double)(1024UL * 1024UL * 1024UL), MidpointRounding.AwayFromZero));

    /// <summary>Объём по умолчанию: <c>≥ 16 → 8; ≥ 12 → 6; ≥ 8 → 4; иначе → 3</c>.</summary>
    public static int DefaultGb(int ramGb) => ramGb switch
    {
        >= 16 => 8,
        >= 12 => 6,
        >= 8 => 4,
        _ => 3,
    };

    /// <summary>
    /// Выбор по объёму ОЗУ в байтах. <c>null</c> значит, что объём неизвестен
    /// (<see cref="UnknownRamGb"/>).
    /// </summary>
    public static MemoryChoice ForBytes(ulong? ramBytes, int? chosenGb = null) =>
        For(ramBytes is { } v ? RoundGb(v) : UnknownRamGb, chosenGb);

    /// <summary>Выбор по объёму ОЗУ в ГБ. При <c>null</c> берётся объём по умолчанию,
    /// иначе выбор игрока зажимается в <c>[SliderMinGb ; Max]</c>.</summary>
    public static MemoryChoice For(int ramGb, int? chosenGb)
    {
        // Negative input is treated as unknown, 0 GB, which gets the lowest default of 3.
        ramGb = Math.Max(UnknownRamGb, ramGb);
        int def = DefaultGb(ramGb);
        // The default overrides the reserve on small machines. 4 GB gives max(1, 3) = 3, and 16 GB
        // gives max(13, 8) = 13.
        int max = Math.Max(ramGb - SystemReserveGb, def);
        // A player's choice is clamped, not rejected. On 16 GB, a choice of 20 becomes 13 and a
        // choice of 1 becomes 2.
        int gb = chosenGb is { } c ? Math.Clamp(c, SliderMinGb, max) : def;
        // Auto is set only when no choice was passed, even if the clamped choice equals the
        // default.
        return new MemoryChoice(RamGb: ramGb, DefaultGb: def, MinGb: SliderMinGb, MaxGb: max, Gb: gb, Auto: chosenGb is null, LowRam: ramGb < 8, CloseBrowser: ramGb >= 8 && ramGb < 12);
    }

    /// <summary>Строка для журнала.</summary>
    public static string Describe(MemoryChoice m) =>
        "ОЗУ " + m.RamGb.ToString(CultureInfo.InvariantCulture) + " ГБ → игре "
        + m.Gb.ToString(CultureInfo.InvariantCulture) + " ГБ ("
        + (m.Auto ? "таблица" : "выбор игрока") + ", ползунок "
        + m.MinGb.ToString(CultureInfo.InvariantCulture) + "…" + m.MaxGb.ToString(CultureInfo.InvariantCulture) + ")";
}
