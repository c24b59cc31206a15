/*
 * Maps each LauncherErrorCode to one fixed LauncherError that holds the player-facing text, the
 * suggested action, whether logs are shown and whether sending them is offered. Get holds the
 * whole table as a switch and builds each entry through E, which derives NeedsSellevel from the
 * text itself. LogsRateLimitedText, Minutes and GameCrashText assemble texts that depend on
 * runtime values. All calls Get for every enum value during type initialization, so a code without
 * a switch arm makes that initialization throw.
 */
using Melrotec.Core.Auth;
using Melrotec.Core.Contract;

namespace Melrotec.Core.Errors;

/// <summary>
/// One launcher error: what happened, what to show and what to offer.
/// </summary>
public sealed record LauncherError(
    LauncherErrorCode Code,
    string Text,
    LauncherErrorAction Action,
    bool ShowLogs,
    bool OffersSendLogs,
    bool NeedsSellevel);

public static class LauncherErrors
{
    /// <summary>
    /// Any table text containing this phrase gets NeedsSellevel set by E, so rewording it here or
    /// in a text changes that flag for every matching entry.
    /// </summary>
    public const string Sellevel = "напиши Никите";

    /// <summary>
    /// Texts containing the Sellevel phrase make any entry built from them report NeedsSellevel:
    /// this one, TextDoorRejected, TextNeoForgeFailed, TextLaunchFailed, TextLogsUnsafe,
    /// TextLogsRefused, TextLogsClosedNow and both crash tails.
    /// </summary>
    public const string TextStoreRefused =
        "Пак на складе не прошёл проверку — напиши Никите";
    public const string TextDoorRejected =
        "Склад не принял вход, хотя сервер входа его принял — попробуй ещё раз, а если не выйдет — напиши Никите";
    public const string TextStoreDown = "Склад недоступен, попробуй позже";
    public const string TextStoreDownBroken =
        "Склад недоступен, а файлы пака повреждены — попробуй позже";
    public const string TextPlayedInstalled =
        "Не удалось проверить обновления — запускаю установленную версию";
    public const string TextRelogin = "Нужно войти заново";
    public const string TextInstallFailed =
        "Не получилось поставить игру — проверь интернет и попробуй ещё раз";
    public const string TextNeoForgeFailed =
        "Не получилось поставить NeoForge — попробуй ещё раз, а если не выйдет — напиши Никите";
    public const string TextLaunchFailed =
        "Не получилось запустить игру — попробуй ещё раз, а если не выйдет — напиши Никите";
    public const string TextGameRunning =
        "Игра ещё запущена — закрой её и нажми «Играть»";
    public const string TextLockedElsewhere =
        "Лаунчер уже открыт у другого пользователя Windows — закрой его там";
    public const string TextGameOom =
        "Игре не хватило памяти. Открой ⚙ и сдвинь ползунок памяти вправо";
    public const string TextGameOomAtMax =
        "Игре не хватило памяти, а ползунок уже на максимуме. Закрой браузер и другие программы и попробуй ещё раз";
    public const string TextGameOffHeap =
        "Игре не хватило памяти при запуске. Закрой браузер и другие программы и попробуй ещё раз";
    public const string TextGameGpu =
        "Похоже, дело в видеокарте. Обнови драйвер видеокарты и попробуй ещё раз";
    public const string TextGameCrashHead = "Игра закрылась с ошибкой";
    public const string TextGameCrashTail = "Нажми «Логи» и напиши Никите";
    public const string TextGameCrashTailSendLogs =
        "Нажми «Логи» или «Отправить логи» и напиши Никите";
    public const string TextLogsUnsafe =
        "Не получилось безопасно собрать логи — напиши Никите";
    public const string TextLogsRefused =
        "Не получилось отправить логи — напиши Никите";
    public const string TextLogsServerDown =
        "Сервер логов недоступен — попробуй позже";
    public const string TextLogsRateLimitedLater =
        "Слишком часто — попробуй позже";
    public const string TextLogsClosedNow =
        "Сейчас логи не принимаются — напиши Никите";

    /// <summary>
    /// None of these login-outage texts contain the Sellevel phrase, so entries built from them do
    /// not set NeedsSellevel.
    /// </summary>
    public const string TextDraslDownReady =
        "Вход временно недоступен — сервер в аварийном режиме, «Играть» запустит установленную версию";
    public const string TextDraslDownPlayed =
        "Вход временно недоступен — сервер в аварийном режиме, запускаю установленную версию";
    public const string TextDraslDownServerOn =
        "Вход временно недоступен, а сервер сейчас пускает только через вход — подожди, пока он вернётся";
    public const string TextDraslDownSilent =
        "Вход и сервер не отвечают — попробуй позже";
    public const string TextDraslDownPackChanged =
        "Сервер обновился, а скачать обновление без входа нельзя — подожди, пока вход вернётся";

    /// <summary>
    /// One table entry per code.
    /// </summary>
    public static LauncherError Get(LauncherErrorCode code, bool sendLogsBuilt = false)
    {
        // Wherever send is true, logs is true too, and the logs-related codes never offer sending.
        // SessionUnavailable and TooOld take their text from SessionService and MinLauncherGate,
        // so their flag follows those texts. GameCrash is built without an exit code, and
        // sendLogsBuilt only picks its tail. An unmapped code throws ArgumentOutOfRangeException.
        return code switch
        {
            LauncherErrorCode.StoreRefused =>
                E(code, TextStoreRefused, LauncherErrorAction.WriteSellevel,
                    logs: true, send: true),
            // The pack refused the launcher, the door accepted.
            // "Log back in" is a lie — the login worked.
            LauncherErrorCode.DoorRejected =>
                E(code, TextDoorRejected, LauncherErrorAction.WriteSellevel,
                    logs: true, send: true),
            LauncherErrorCode.StoreDownNoInstall =>
                E(code, TextStoreDown, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            LauncherErrorCode.StoreDownPlayedInstalled =>
                E(code, TextPlayedInstalled, LauncherErrorAction.Notice,
                    logs: false, send: false),
            // Retrying later is the honest answer, not "log back in".
            LauncherErrorCode.SessionUnavailable =>
                E(code, SessionService.TextUnavailable, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            // the server's verdict itself: the pack needs a login the player
            // does not have.
            LauncherErrorCode.Relogin =>
                E(code, TextRelogin, LauncherErrorAction.Login,
                    logs: false, send: false),
            LauncherErrorCode.TooOld =>
                E(code, MinLauncherGate.TextTooOld, LauncherErrorAction.DownloadLauncher,
                    logs: false, send: false),
            LauncherErrorCode.InstallFailed =>
                E(code, TextInstallFailed, LauncherErrorAction.Retry,
                    logs: true, send: true),
            LauncherErrorCode.NeoForgeFailed =>
                E(code, TextNeoForgeFailed, LauncherErrorAction.WriteSellevel,
                    logs: true, send: true),
            LauncherErrorCode.LaunchFailed =>
                E(code, TextLaunchFailed, LauncherErrorAction.Retry,
                    logs: true, send: true),
            LauncherErrorCode.GameRunning =>
                E(code, TextGameRunning, LauncherErrorAction.CloseGame,
                    logs: false, send: false),
            LauncherErrorCode.LockedElsewhere =>
                E(code, TextLockedElsewhere, LauncherErrorAction.CloseOtherUserLauncher,
                    logs: false, send: false),
            LauncherErrorCode.GameOom =>
                E(code, TextGameOom, LauncherErrorAction.RaiseMemory,
                    logs: true, send: true),
            LauncherErrorCode.GameOomAtMax =>
                E(code, TextGameOomAtMax, LauncherErrorAction.CloseOtherPrograms,
                    logs: true, send: true),
            LauncherErrorCode.GameOffHeap =>
                E(code, TextGameOffHeap, LauncherErrorAction.CloseOtherPrograms,
                    logs: true, send: true),
            LauncherErrorCode.GameGpu =>
                E(code, TextGameGpu, LauncherErrorAction.UpdateGpuDriver,
                    logs: true, send: true),
            LauncherErrorCode.GameCrash =>
                E(code, GameCrashText(null, sendLogsBuilt), LauncherErrorAction.WriteSellevel,
                    logs: true, send: true),
            LauncherErrorCode.LogsUnsafe =>
                E(code, TextLogsUnsafe, LauncherErrorAction.WriteSellevel,
                    logs: true, send: false),
            LauncherErrorCode.LogsTooBig =>
                E(code, TextLogsRefused, LauncherErrorAction.WriteSellevel,
                    logs: true, send: false),
            LauncherErrorCode.LogsRateLimited =>
                E(code, TextLogsRateLimitedLater, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            LauncherErrorCode.LogsServerDown =>
                E(code, TextLogsServerDown, LauncherErrorAction.RetryLater,
                    logs: true, send: false),
            LauncherErrorCode.LogsRefused =>
                E(code, TextLogsRefused, LauncherErrorAction.WriteSellevel,
                    logs: true, send: false),
            LauncherErrorCode.DraslDownServerOn =>
                E(code, TextDraslDownServerOn, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            LauncherErrorCode.DraslDownSilent =>
                E(code, TextDraslDownSilent, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            LauncherErrorCode.DraslDownPackChanged =>
                E(code, TextDraslDownPackChanged, LauncherErrorAction.RetryLater,
                    logs: false, send: false),
            LauncherErrorCode.DraslDownPlayed =>
                E(code, TextDraslDownPlayed, LauncherErrorAction.Notice,
                    logs: false, send: false),
            _ => throw new ArgumentOutOfRangeException(nameof(code))
        };
    }

    public static string LogsRateLimitedText(int? retryAfterSeconds)
    {
        // Null, zero and negative values all fall back to the generic try-later text.
        if (retryAfterSeconds is not > 0)
            return TextLogsRateLimitedLater;
        var seconds = retryAfterSeconds.Value;
        // Waits longer than one day (86400 s) are shown as closed for now instead of a minute
        // count.
        if (seconds > 86400)
            return TextLogsClosedNow;
        // Rounds up: 1 s and 60 s give 1 minute, 61 s gives 2, and 86400 s gives 1440; Math.Max
        // keeps the result at least 1.
        var minutes = Math.Max(1, (seconds + 59) / 60);
        // The count is formatted with the invariant culture, so its digits do not depend on the
        // system locale, and the word form comes from Minutes for the same count.
        return "Слишком часто — попробуй через "
            + minutes.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
            + " " + Minutes(minutes);
    }

    /// <summary>
    /// Chooses the Russian accusative form for n minutes from the last one and two digits.
    /// </summary>
    public static string Minutes(int n)
    {
        var m10 = n % 10;
        var m100 = n % 100;
        // 1, 21 and 101 take the singular form, but 11 and 111 do not, because their last two
        // digits are 11.
        if (m10 == 1 && m100 != 11)
            return "минуту";
        // A last digit of 2–4 takes the second form unless the last two digits are 12–14: 2, 23
        // and 104 match, while 12 and 113 fall through.
        if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14))
            return "минуты";
        // Everything else, including 0, 5–20 and 1440, uses the third form.
        return "минут";
    }

    public static string GameCrashText(int? exitCode, bool sendLogsBuilt = false)
    {
        // Example: exit code -1 inserts " (код -1)" between the head and the period; null inserts
        // nothing.
        var code = exitCode is { } c
            ? " (код " + c.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + ")"
            : string.Empty;
        // sendLogsBuilt selects the tail that also mentions the send-logs button; both tails
        // contain the Sellevel phrase.
        return TextGameCrashHead + code + ". "
            + (sendLogsBuilt ? TextGameCrashTailSendLogs : TextGameCrashTail);
    }

    /// <summary>
    /// NeedsSellevel is derived from the text rather than passed in, so it cannot disagree with
    /// what the player reads.
    /// </summary>
    private static LauncherError E(
        LauncherErrorCode code, string text, LauncherErrorAction action,
        bool logs, bool send)
    {
        // The match is ordinal and case-sensitive, so any change in the wording, case or spacing
        // of the phrase inside a text clears the flag for that entry.
        return new LauncherError(
            code,
            text,
            action,
            logs,
            send,
            text.Contains(Sellevel, StringComparison.Ordinal));
    }

    /// <summary>
    /// Built once, in enum order, with sendLogsBuilt false, so the GameCrash entry here uses the
    /// tail without the send-logs mention; a code that Get does not handle makes type
    /// initialization of LauncherErrors throw.
    /// </summary>
    public static IReadOnlyList<LauncherError> All { get; } =
        Enum.GetValues<LauncherErrorCode>()
            .Select(c => Get(c))
            .ToArray();
}
