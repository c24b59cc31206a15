/*
 * Masks secrets in log text with a chain of regex replacements. RedactTokens covers JWTs, bearer
 * tokens and accessToken/clientToken values in command-line, JSON and key=value forms. Redact runs
 * it first, then hides prefetched authlib-injector data, the user folder name in Windows paths and
 * the values of listed environment lines. Null or empty input yields an empty string, never null.
 */
namespace Melrotec.Core.Log;

/// <summary>
/// Прячет в тексте журналов токены, prefetched-данные authlib-injector,
/// имя пользователя в путях C:\Users\… и строки пользовательских переменных окружения.
/// </summary>
public static partial class SecretRedactor
{
    public const string JwtMask = "eyJ***";
    public const string UserMask = "<user>";
    public const string EnvMask = "<скрыто>";
    public const string PrefetchedMask = "<prefetched>";

    /// <summary>
    /// Matches three dot-separated base64url segments starting with eyJ, and the whole token
    /// becomes eyJ***.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("eyJ[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex JwtRegex();

    /// <summary>
    /// Keeps "Bearer " and an optional opening quote. Because JwtRegex runs first, "Bearer
    /// eyJa.b.c" becomes "Bearer eyJ***" and then "Bearer ***".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)(bearer\\s+[\"']?)[^\\s\"']+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex BearerRegex();

    /// <summary>
    /// Accepts both "--accessToken x" and "--accessToken=x"; the replacement always writes a space,
    /// so both end as "--accessToken ***".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(--(?:accessToken|clientToken))(?:[ \\t]+|=)[^\\s\"']+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ArgTokenRegex();

    /// <summary>
    /// Also normalises spacing: "accessToken" : "v" comes out as "accessToken":"***".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\"(accessToken|clientToken)\"\\s*:\\s*\"[^\"]*\"",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex JsonTokenRegex();

    /// <summary>
    /// The lookbehind skips longer names such as "xaccessToken=". The value ends at whitespace,
    /// &amp;, a quote, ; or a comma, so "?accessToken=abc&amp;v=1" becomes
    /// "?accessToken=***&amp;v=1".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<![-A-Za-z0-9_])(accessToken|clientToken)=[^\\s&\"';,]+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex KvTokenRegex();

    [System.Text.RegularExpressions.GeneratedRegex("(-Dauthlibinjector\\.yggdrasil\\.prefetched=)[^\\s\"']+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PrefetchedRegex();

    /// <summary>
    /// Replaces only the segment right after Users: "C:\Users\someone\AppData" becomes
    /// "C:\Users\&lt;user&gt;\AppData"; (?i) lets "c:/users/" match too.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)\\b([A-Z]:[\\\\/]+Users[\\\\/]+)[^\\\\/\\r\\n\"'<>|]+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex UsersDirRegex();

    /// <summary>
    /// Runs after UsersDirRegex, so "USERPROFILE=C:\Users\someone" ends as
    /// "USERPROFILE=&lt;скрыто&gt;". Variable names are matched case-sensitively, with only spaces
    /// or tabs allowed before them on the line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?m)^([ \\t]*(?:USERNAME|USERPROFILE|HOMEPATH|COMPUTERNAME|LOGONSERVER|USERDOMAIN|USERDOMAIN_ROAMINGPROFILE)[ \\t]*=)[^\\r\\n]*",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex EnvLineRegex();

    /// <summary>Прячет JWT, bearer-токены и accessToken/clientToken в аргументах, JSON и парах ключ=значение.</summary>
    public static string RedactTokens(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // JWTs go first so that later patterns see the shorter eyJ*** form.
        var result = JwtRegex().Replace(text, JwtMask);
        result = BearerRegex().Replace(result, "$1***");
        result = ArgTokenRegex().Replace(result, "$1 ***");
        result = JsonTokenRegex().Replace(result, "\"$1\":\"***\"");
        return KvTokenRegex().Replace(result, "$1=***");
    }

    /// <summary>Всё, что прячет <see cref="RedactTokens"/>, плюс prefetched-данные,
    /// имя пользователя в путях и пользовательские переменные окружения.</summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Token masking comes first, so Redact hides everything RedactTokens hides.
        var result = RedactTokens(text);
        result = PrefetchedRegex().Replace(result, "$1" + PrefetchedMask);
        result = UsersDirRegex().Replace(result, "$1" + UserMask);
        return EnvLineRegex().Replace(result, "$1" + EnvMask);
    }
}
