/*
 * Collects launch facts as KEY=value pairs and mirrors them to a last-run.txt file. Set checks
 * each pair in turn: the key whitelist, the character rule, the closed value sets, the LOGS_CODE
 * form and the digit-only keys. It then stores the pair and rewrites the whole file under one
 * lock. Remove also rewrites the file, but only when the key was present. Render lists pairs in
 * whitelist order, and Flush writes that text through a temporary file; with a null directory, as
 * Detached gives, the report lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melrotec.Core.Log;

/// <summary>
/// Отчёт о запуске: пары КЛЮЧ=значение из белого списка, каждое изменение
/// сразу сбрасывается в last-run.txt каталога журналов.
/// </summary>
public sealed partial class RunReport
{
    /// <summary>
    /// Null means no file: Flush then returns at once and nothing is ever written.
    /// </summary>
    private readonly string? _path;
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, and a key set twice keeps only its last
    /// value.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _values and every flush. Set, Remove, Get and Render called from several threads then
    /// see one consistent dictionary, and flushes of this instance run one at a time.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="logsDir">Каталог журналов; null — отчёт только в памяти.</param>
    public RunReport(string? logsDir)
    {
        // The file name is fixed; the directory itself is created only at flush time, not here.
        _path = logsDir is null ? null : Path.Combine(logsDir, "last-run.txt");
    }

    /// <summary>Отчёт без файла.</summary>
    public static RunReport Detached() => new(null);

    /// <summary>
    /// Null for a detached report.
    /// </summary>
    public string? FilePath => _path;

    /// <summary>
    /// Linear, ordinal and case-sensitive search of AllowedKeys: "MODE" passes, "mode" does not.
    /// </summary>
    public static bool IsAllowedKey(string key) => AllowedKeys.Contains(key, StringComparer.Ordinal);

    /// <summary>
    /// The checks run in a fixed order, and each failure throws ArgumentException before the lock
    /// is taken, so a rejected pair leaves both the dictionary and the file untouched.
    /// </summary>
    public void Set(string key, string value)
    {
        if (!IsAllowedKey(key))
        {
            throw new ArgumentException("Ключ отчёта вне белого списка RunReport.", nameof(key));
        }

        // ValueRegex requires 1 to 64 ASCII letters, digits or _.:+- characters, so an empty
        // string, a space or a Cyrillic letter is rejected for every key.
        if (value is null || !ValueRegex().IsMatch(value))
        {
            throw new ArgumentException($"Значение для ключа {key} не проходит проверку отчёта (ASCII [A-Za-z0-9_.:+-]).", nameof(value));
        }

        // Only keys in AllowedValues have a closed set. For example, GAME_CRASH accepts exactly
        // the five strings CrashScanner.ReportValue returns, and "oom" fails because the match is
        // ordinal.
        if (AllowedValues.TryGetValue(key, out var allowed) && !allowed.Contains(value, StringComparer.Ordinal))
        {
            throw new ArgumentException($"Значение для ключа {key} вне закрытого набора отчёта.", nameof(value));
        }

        if (key == "LOGS_CODE" && !LogsCodeRegex().IsMatch(value))
        {
            throw new ArgumentException("Значение для ключа LOGS_CODE не формы JN-XXXX.", nameof(value));
        }

        // Only the REBIND_, HSPERF_ and HSERR_ counters and DRASL_DOWN_ROW are held to 1 to 6
        // decimal digits: "999999" passes, "1000000" and "-1" fail. Other count-like keys such as
        // SYNC_FILES get only the character rule.
        if (DigitsOnlyKeys.Contains(key) && !DigitsRegex().IsMatch(value))
        {
            throw new ArgumentException($"Значение для ключа {key} — не число отчёта.", nameof(value));
        }

        lock (_gate)
        {
            // Overwrites any earlier value for the key; the file is then rebuilt in full from the
            // dictionary, never appended to.
            _values[key] = value;
            // Render inside Flush takes _gate again on the same thread, which works because a C#
            // lock is reentrant.
            Flush();
        }
    }

    /// <summary>
    /// The key is not checked against the whitelist: an unknown key is simply absent, so nothing
    /// happens.
    /// </summary>
    public void Remove(string key)
    {
        lock (_gate)
        {
            // Dictionary.Remove returns false for an absent key, which skips a needless rewrite of
            // the file.
            if (_values.Remove(key))
            {
                Flush();
            }
        }
    }

    /// <summary>
    /// Returns null for a key that was never set or has been removed.
    /// </summary>
    public string? Get(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    /// <summary>Текст отчёта: строки КЛЮЧ=значение в порядке белого списка.</summary>
    public string Render()
    {
        // Locking here keeps the dictionary from changing between the lookups of one render.
        lock (_gate)
        {
            var sb = new StringBuilder();
            // Iterating the whitelist instead of the dictionary fixes output order by AllowedKeys,
            // whatever the order of Set calls; an empty report renders as an empty string.
            foreach (var key in AllowedKeys)
            {
                if (_values.TryGetValue(key, out var value))
                {
                    // Lines end in a bare '\n' on every platform.
                    sb.Append(key).Append('=').Append(value).Append('\n');
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Writes the rendered text to last-run.txt.tmp and then moves it over last-run.txt, so the
    /// report file is replaced whole instead of being edited in place.
    /// </summary>
    private void Flush()
    {
        // Detached report: there is nothing to write.
        if (_path is null)
        {
            return;
        }

        try
        {
            // The directory comes from the path built in the constructor, so it is never null.
            // Creating it on every flush copes with the logs folder being absent or removed since
            // the last write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // UTF-8 without a byte order mark, so the file starts directly with the first key.
            File.WriteAllText(tmp, Render(), new UTF8Encoding(false));
            // Overwrite is needed because the target exists after the first flush. IO and access
            // errors are swallowed below, so the value stays in memory while the file is not
            // updated until a later flush succeeds.
            File.Move(tmp, _path, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// 1 to 64 characters from A-Z, a-z, 0-9 and _ . : + -; the hyphen stands last in the class, so
    /// it is taken literally.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_.:+-]{1,64}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ValueRegex();

    /// <summary>
    /// \z anchors at the very end of the string; leading zeros are allowed, so "000" passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9]{1,6}\\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex DigitsRegex();

    [System.Text.RegularExpressions.GeneratedRegex("^JN-[2-9A-HJ-NP-Z]{4}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LogsCodeRegex();

    /// <summary>Белый список ключей отчёта, в порядке вывода.</summary>
    public static readonly IReadOnlyList<string> AllowedKeys =
    [
        "LAUNCHER_VERSION",
        "MODE",
        "ROOT_CREATED",
        "ROOT_ASCII",
        "TMP_INSIDE_ROOT",
        "ENV_HOSTILE_FOUND",
        "ENV_AFTER_CLEAN",
        "AUTH_ROOT_HTTP",
        "SESSION",
        "UI_SCREEN",
        "TEST_MODE",
        "MIN_LAUNCHER",
        "SYNC_SOURCE",
        "SYNC_VERSION",
        "SYNC_RESULT",
        "SYNC_FILES",
        "SYNC_OBJECTS_DOWNLOADED",
        "SYNC_DOWNLOADED_NEW",
        "SYNC_DOWNLOADED_CHANGED",
        "SYNC_DOWNLOADED_CORRUPT",
        "SYNC_DELETED",
        "SYNC_PERSONAL_KEPT",
        "SYNC_TOOLS_OK",
        "SYNC_TOOLS_DOWNLOADED",
        "SYNC_REHASH_MS",
        "SYNC_NEW_LIST_SHA256",
        "SYNC_CHANGED_LIST_SHA256",
        "SYNC_CORRUPT_LIST_SHA256",
        "SYNC_DELETED_LIST_SHA256",
        "STAGE",
        "JAVA_INSIDE_ROOT",
        "NEO_PATH",
        "NEO_PATCHED_MATCH_PIN",
        "NEO_PICKED_UP_LINES",
        "NEO_SKIPPED_ALREADY",
        "XMX_MB",
        "QUICKPLAY_TARGET",
        "GAME_STARTED",
        "WINDOW_HIDDEN_DURING_GAME",
        "GAME_EXIT_CODE",
        "GAME_EXIT_MESSAGE",
        "WINDOW_SHOWN_AFTER_EXIT",
        "REALMS_GUARD",
        "REALMS_TRAP_V6",
        "REALMS_TRAP_HITS",
        "KEYS_TOTAL",
        "KEYS_SET",
        "KEYS_ALREADY",
        "KEYS_ADDED",
        "KEYS_REFUSED",
        "KEYS_SKIPPED",
        "KEYS_FILE_WRITTEN",
        "KEYS_VERDICT",
        "REBIND_TOTAL",
        "REBIND_DONE",
        "REBIND_CHANGED",
        "REBIND_ALREADY",
        "REBIND_PERSONAL",
        "REBIND_ABSENT",
        "REBIND_FRESH",
        "REBIND_BUSY",
        "REBIND_FILE_WRITTEN",
        "REBIND_VERDICT",
        "HSPERF_FOUND",
        "HSPERF_DELETED",
        "HSPERF_KEPT",
        "HSPERF_FAILED",
        "HSERR_FOUND",
        "HSERR_SCRUBBED",
        "HSERR_FAILED",
        "MODS_MOVED",
        "MODS_MOVE_FAILED",
        "RAM_GB",
        "MEM_SOURCE",
        "MEM_LOW_RAM",
        "GAME_CRASH",
        "LAUNCHER_LOCK",
        "GAME_GUARD",
        "SHOW_SIGNALS",
        "LOGS_RESULT",
        "LOGS_CODE",
        "LOGS_FILES",
        "LOGS_DROPPED",
        "LOGS_BYTES",
        "SLP_STATUS",
        "SLP_ONLINE",
        "NEWS_RESULT",
        "NEWS_ITEMS",
        "SKIN_RESULT",
        "SKIN_MODEL",
        "SKIN_CAPE",
        "SELFUPDATE",
        "SELFUPDATE_FEED",
        "DRASL_DOWN_ROW",
        "DRASL_DOWN_VERDICT",
        "SLP_SECURE",
    ];

    /// <summary>Закрытые наборы значений для части ключей.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> AllowedValues = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["SESSION"] = ["NONE", "VALID", "REFRESHED", "RELOGIN", "UNAVAILABLE", "AUTHENTICATED"],
        ["UI_SCREEN"] = ["LOGIN", "MAIN", "TOO_OLD", "LOCKED_ELSEWHERE"],
        ["TEST_MODE"] = ["0", "1"],
        ["MIN_LAUNCHER"] = ["OK", "TOO_OLD"],
        ["SYNC_SOURCE"] = ["POINTER", "OVERRIDE"],
        ["SYNC_RESULT"] = ["OK", "STORE_DOWN_PLAYED_INSTALLED", "STORE_DOWN_NO_INSTALL", "TOO_OLD", "REFUSED", "RELOGIN", "DOOR_REJECTED", "LOCAL_LINK"],
        ["STAGE"] = ["SESSION", "SYNC", "PREPARE", "JAVA", "MINECRAFT", "NEOFORGE", "LAUNCH", "RUNNING", "EXITED", "FAILED"],
        ["JAVA_INSIDE_ROOT"] = ["0", "1"],
        ["NEO_PATH"] = ["A", "B"],
        ["NEO_PATCHED_MATCH_PIN"] = ["0", "1"],
        ["NEO_SKIPPED_ALREADY"] = ["0", "1"],
        ["QUICKPLAY_TARGET"] = ["play.game-server.example:25565", "play.game-server.example:25566"],
        ["GAME_STARTED"] = ["0", "1"],
        ["WINDOW_HIDDEN_DURING_GAME"] = ["0", "1"],
        ["GAME_EXIT_MESSAGE"] = ["NONE", "ERROR"],
        ["WINDOW_SHOWN_AFTER_EXIT"] = ["0", "1"],
        ["REALMS_GUARD"] = ["TRAP", "PORT_BUSY", "PORT_EXCLUDED", "TRAP_FAILED"],
        ["REALMS_TRAP_V6"] = ["0", "1"],
        ["KEYS_FILE_WRITTEN"] = ["0", "1"],
        ["KEYS_VERDICT"] = ["OK", "REFUSED", "MISMATCH", "NONE"],
        ["REBIND_FILE_WRITTEN"] = ["0", "1"],
        ["REBIND_VERDICT"] = ["OK", "REFUSED", "MISMATCH", "NONE"],
        ["MEM_SOURCE"] = ["AUTO", "CHOSEN"],
        ["MEM_LOW_RAM"] = ["0", "1"],
        ["GAME_CRASH"] = ["NONE", "OOM", "OFFHEAP", "GPU", "GENERIC"],
        ["LAUNCHER_LOCK"] = ["OWN", "HELD", "FAILED"],
        ["GAME_GUARD"] = ["CLEAR", "GAME_RUNNING", "STALE_CLEARED"],
        ["LOGS_RESULT"] = ["OK", "UNSAFE", "REFUSED", "RATE_LIMITED", "TOO_BIG", "DOWN", "RELOGIN", "CANCELLED"],
        ["SLP_STATUS"] = ["UP", "DOWN", "OFF"],
        ["NEWS_RESULT"] = ["OK", "EMPTY", "BAD", "DOWN"],
        ["SKIN_RESULT"] = ["OWN", "DEFAULT", "DOWN"],
        ["SKIN_MODEL"] = ["classic", "slim"],
        ["SKIN_CAPE"] = ["0", "1"],
        ["SELFUPDATE"] = ["NOT_INSTALLED", "NONE", "APPLYING", "FAILED", "TIMEOUT", "SKIPPED_GAME", "DEFERRED", "NO_FEED"],
        ["SELFUPDATE_FEED"] = ["WEB", "LOCAL"],
        ["DRASL_DOWN_VERDICT"] = ["NONE", "PLAY", "NO_SESSION", "NO_INSTALL", "PACK_CHANGED", "SERVER_ON", "SILENT"],
        ["SLP_SECURE"] = ["ON", "OFF", "UNKNOWN"],
    };

    /// <summary>Ключи, значения которых — только число.</summary>
    public static readonly IReadOnlySet<string> DigitsOnlyKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "REBIND_TOTAL",
        "REBIND_DONE",
        "REBIND_CHANGED",
        "REBIND_ALREADY",
        "REBIND_PERSONAL",
        "REBIND_ABSENT",
        "REBIND_FRESH",
        "REBIND_BUSY",
        "HSPERF_FOUND",
        "HSPERF_DELETED",
        "HSPERF_KEPT",
        "HSPERF_FAILED",
        "HSERR_FOUND",
        "HSERR_SCRUBBED",
        "HSERR_FAILED",
        "DRASL_DOWN_ROW",
    };
}
