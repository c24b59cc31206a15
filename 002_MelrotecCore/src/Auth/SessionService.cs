/*
 * Checks the saved sign-in at startup and fetches the API root at the same time. It also wraps
 * password sign-in, saving and forgetting over an ISessionStore and a DraslClient.
 * EnsureSessionAsync starts the root request first, loads the saved session, then runs CheckAsync:
 * validate first, refresh if validate is rejected. After that it waits for the root, but only up
 * to RootBudget, and returns a SessionOutcome. Store and network failures are caught and logged,
 * so they become a null session, an Unavailable status or a false return instead of an exception.
 * Remember serves callers and also persists a refreshed session.
 */
using Melrotec.Core.Log;

namespace Melrotec.Core.Auth;

// Сессия пользователя: проверка при старте (validate → refresh), пароль,
// сохранение и сброс. Упавшая проверка — «сессия недоступна».
public sealed class SessionService
{
    /// <summary>
    /// log falls back to LauncherLog.None, so logging calls never need a null check. A null
    /// clientIds skips the client id step. rootBudget defaults to 3 seconds.
    /// </summary>
    public SessionService(ISessionStore store, DraslClient drasl, LauncherLog? log = null,
        ClientIdStore? clientIds = null, TimeSpan? rootBudget = null)
    {
        _store = store;
        _drasl = drasl;
        _log = log ?? LauncherLog.None;
        _clientIds = clientIds;
        RootBudget = rootBudget ?? DefaultRootBudget;
    }

    private readonly ISessionStore _store;
    private readonly DraslClient _drasl;
    private readonly LauncherLog _log;
    private readonly ClientIdStore? _clientIds;

    public const string TextUnavailable = "Вход временно недоступен — попробуй позже";

    // Дедлайн корня API.
    public static readonly TimeSpan DefaultRootBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The wait starts only after CheckAsync finishes, so the root gets the check time plus this
    /// budget. Example: a 2 s check and a 3 s budget give the root about 5 s from its start.
    /// </summary>
    public TimeSpan RootBudget { get; }

    public async Task<SessionOutcome> EnsureSessionAsync(
        Action<Session>? checking = null, CancellationToken ct = default)
    {
        // client.id — id ПК. Не создался — clientToken пойдёт пустым, лог, не фатально.
        if (_clientIds is not null && !_clientIds.TryEnsure())
        {
            // A failure here is only logged; the session check still runs.
            _log.Warn("client.id не создан — clientToken появится при входе");
        }

        // Корень API до проверки входа: она занимает секунды, корень — маленький запрос.
        Task<(int Http, byte[] Body)> rootTask = _drasl.GetApiRootAsync(ct);

        // A store that throws reads as no saved session, so the status becomes None and no network
        // check runs.
        Session? saved = LoadSaved();

        Session? session = null;
        bool saveFailed = false;
        bool tokenRejected = false;
        SessionStatus status;
        // With nothing saved, session stays null and Login in the outcome is null.
        if (saved is null)
        {
            status = SessionStatus.None;
        }
        else
        {
            // Пользователь видит, что делается: новостную строку ставит вызывающий до await-а.
            checking?.Invoke(saved);
            (status, session, saveFailed, tokenRejected) = await CheckAsync(saved, ct).ConfigureAwait(false);
        }

        // Корень держит дедлайн.
        Task<(int Http, byte[] Body)> safeRoot = SafeRootAsync(rootTask);
        bool late = false;
        // If the root already finished during the check, there is no extra wait.
        if (!safeRoot.IsCompleted)
        {
            Task finished = await Task.WhenAny(safeRoot, Task.Delay(RootBudget, ct)).ConfigureAwait(false);
            // Cancellation makes the delay finish first; this turns it into an exception instead
            // of a late root.
            ct.ThrowIfCancellationRequested();
            // late is true when the budget ran out before the root arrived.
            late = finished != safeRoot;
        }

        (int rootHttp, byte[] rootBody) = late ? (0, null)! : await safeRoot.ConfigureAwait(false);

        _log.Info(
            $"проверка входа: {status}"
            + (late ? $", корень API не успел за {(int)RootBudget.TotalSeconds} с" : string.Empty));
        // When the root was late or failed, rootHttp is 0 and rootBody is null. ApiRootTask still
        // lets a caller await a late root.
        return new SessionOutcome(status, session, saved?.Login, rootHttp, rootBody!, saveFailed)
        {
            ApiRootLate = late,
            ApiRootTask = safeRoot,
            TokenRejected = tokenRejected,
        };
    }

    /// <summary>
    /// Any exception from the root request, including cancellation, becomes (0, null), so the
    /// returned task completes with that value instead of faulting.
    /// </summary>
    private async Task<(int Http, byte[] Body)> SafeRootAsync(Task<(int Http, byte[] Body)> rootTask)
    {
        try
        {
            return await rootTask.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log.Warn($"корень API не получен: {e.GetType().Name}");
            return (0, null)!;
        }
    }

    // validate, затем refresh при 403. Транспортный сбой — «сессия недоступна»,
    // рабочий вход не трогаем.
    private async Task<(SessionStatus Status, Session? Session, bool SaveFailed, bool Rejected)> CheckAsync(
        Session saved, CancellationToken ct)
    {
        // Set before refresh, so an exception during refresh still reports the validate rejection
        // as TokenRejected.
        bool rejected = false;
        try
        {
            // /authserver/validate: 403 — просроченный токен, не аварийка и не повод качать пароль.
            // Всё прочее (401, транспорт) — «сессия недоступна».
            AuthResult validated = await _drasl.ValidateAsync(saved, ct).ConfigureAwait(false);
            switch (validated.Status)
            {
                case AuthStatus.Ok:
                    // The token is still good; the saved session is kept as is.
                    return (SessionStatus.Valid, saved, false, false);
                case AuthStatus.InvalidCredentials:
                    // только ровно 403 уходит в refresh, прочее — не просрочка.
                    rejected = true;
                    AuthResult refreshed = await _drasl.RefreshAsync(saved, ct).ConfigureAwait(false);
                    switch (refreshed.Status)
                    {
                        case AuthStatus.Ok when refreshed.Session is not null:
                            // The new session is saved through Remember. A failed save only sets
                            // SaveFailed; the refreshed session is still returned.
                            return (SessionStatus.Refreshed, refreshed.Session, !Remember(refreshed.Session), false);
                        case AuthStatus.InvalidCredentials:
                            // The session is null, so the outcome cannot play and a password is
                            // needed.
                            return (SessionStatus.Relogin, null, false, false);
                    }

                    // Any other refresh result, including Ok without a session, keeps the saved
                    // session with Unavailable and the rejection flag.
                    _log.Warn("validate ответил 403, refresh промолчал — аварийной ветки нет (D-12)");
                    return (SessionStatus.Unavailable, saved, false, true);
                default:
                    // RateLimited, Unavailable or EmptyInput from validate keep the stored sign-in
                    // untouched.
                    return (SessionStatus.Unavailable, saved, false, false);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller; everything else becomes
            // Unavailable with the saved session kept.
            _log.Error("проверка входа упала", e);
            return (SessionStatus.Unavailable, saved, false, rejected);
        }
    }

    private Session? LoadSaved()
    {
        try
        {
            return _store.Load();
        }
        catch (Exception e)
        {
            _log.Error("сохранённый вход не прочитан", e);
            return null;
        }
    }

    /// <summary>
    /// Only forwards to the client and saves nothing; a caller must call Remember to persist the
    /// result.
    /// </summary>
    public Task<AuthResult> AuthenticateAsync(string login, string password, CancellationToken ct = default)
        => _drasl.AuthenticateAsync(login, password, ct);

    // True — запись на диск удалась.
    public bool Remember(Session session)
    {
        try
        {
            // Store errors are logged and returned as false, so a failed write does not abort
            // sign-in.
            _store.Save(session);
            _log.Info("сессия сохранена");
            return true;
        }
        catch (Exception e)
        {
            _log.Error("сессия не сохранена", e);
            return false;
        }
    }

    // Выход: сохранённый вход на этом ПК стирается. True — удалось.
    public bool Logout()
    {
        try
        {
            // Only the local store is cleared; no server call is made here.
            _store.Forget();
            _log.Info("выход: вход на этом ПК забыт");
            return true;
        }
        catch (Exception e)
        {
            _log.Error("сессия не стёрта", e);
            return false;
        }
    }
}
