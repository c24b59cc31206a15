using System.Text.Json;
using System.Text.RegularExpressions;

namespace Melrotec.Core.Contract;

/// <summary>
/// Гейт min_launcher: при устаревшем лаунчере вместо запуска игры
/// — ссылка на страницу загрузки новой версии.
/// Версии сравниваются покомпонентно по трём числам строгого semver.
/// </summary>
public static partial class MinLauncherGate
{
    /// <summary>Страница, куда ведёт отказ запуска.</summary>
    public const string DownloadUrl = "https://launcher-downloads.example/launcher/";
    public const string TextTooOld = "Лаунчер устарел — скачай новую версию";

    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Strict();

    /// <summary>
    /// true — лаунчер устарел и запуск только обновление. Своя версия может прийти с остатком после
    /// дефиса/плюса: снимаем остаток и берём строгий semver. min_launcher обязан быть строгим semver;
    /// нечитаемое значение или указатель не объектом = отказ (fail-closed).
    /// Отсутствующий или null min_launcher — не ограничение.
    /// </summary>
    public static bool TooOld(JsonElement pointer, string ownVersion)
    {
        // Fail closed: a pointer that is not an object counts as too old.
        if (pointer.ValueKind is not JsonValueKind.Object)
            return true;

        if (!pointer.TryGetProperty("min_launcher", out JsonElement v) || v.ValueKind is JsonValueKind.Null)
            return false;

        // A value that is present but not a string, or not strict, also counts as too old. For
        // example, "1.2" and "01.2.3" both fail.
        if (v.ValueKind is not JsonValueKind.String || !TryParse(v.GetString(), out ulong[] min))
            return true;

        // Only the part before the first hyphen or plus is kept, so "1.4.0-beta+7" becomes
        // "1.4.0". A null or unreadable own version counts as too old.
        if (!TryParse((ownVersion ?? string.Empty).Split('-', '+')[0], out ulong[] own))
            return true;

        // The first differing component decides. Own 1.10.0 against min 1.9.5 is not too old, and
        // equal versions are not too old.
        for (int i = 0; i < 3; i++)
        {
            if (own[i] != min[i])
                return own[i] < min[i];
        }
        return false;
    }

    private static bool TryParse(string? s, out ulong[] parts)
    {
        parts = new ulong[3];
        if (s is null || !Strict().IsMatch(s))
            return false;

        string[] p = s.Split('.');
        for (int i = 0; i < 3; i++)
        {
            // The regex accepts digit runs too long for ulong. TryParse fails on those, so the
            // version is treated as unreadable.
            if (!ulong.TryParse(p[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out parts[i]))
                return false;
        }
        return true;
    }
}
