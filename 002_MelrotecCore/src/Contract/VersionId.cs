/*
 * Regex checks for a version id and a lowercase 64-hex-digit digest. Both patterns are anchored
 * with `\z`, and a null input returns false.
 */
using System.Text.RegularExpressions;

namespace Melrotec.Core.Contract;

/// <summary>Версия склада YYYYMMDD-HHMM-gSHA7, сумма манифеста — строчный sha256.</summary>
public static partial class VersionId
{
    /// <summary>
    /// Exactly 8 digits, a hyphen, 4 digits, a hyphen, "g", then 7 lowercase hex digits.
    /// </summary>
    [GeneratedRegex("^[0-9]{8}-[0-9]{4}-g[0-9a-f]{7}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    [GeneratedRegex("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();

    public static bool IsValid(string? version) => version is not null && VersionRegex().IsMatch(version);

    public static bool IsSha256(string? sha) => sha is not null && Sha256Regex().IsMatch(sha);
}
