namespace Melrotec.Core.Auth;

// Итог проверки входа при старте.
public sealed record SessionOutcome(SessionStatus Status, Session Session, string Login,
    int ApiRootHttp, byte[] ApiRoot, bool SaveFailed = false)
{
    /// <summary>
    /// Play is allowed only for the three statuses where the check succeeded, and only with a
    /// non-null session; None, Relogin and Unavailable never allow play.
    /// </summary>
    public bool CanPlay => Status is SessionStatus.Valid or SessionStatus.Refreshed or SessionStatus.Authenticated
                           && Session is not null;

    /// <summary>
    /// The status name in upper case, for example "REFRESHED", for reports.
    /// </summary>
    public string ReportValue => Status.ToString().ToUpperInvariant();

    // Дедлайн. Затянулся корень API — запуск не ждёт.
    public bool ApiRootLate { get; init; }
    /// <summary>
    /// Always the deadline-guarded root task, so a late root can still be awaited after startup; it
    /// never throws and yields Http 0 and a null Body on failure.
    /// </summary>
    public Task<(int Http, byte[] Body)>? ApiRootTask { get; init; }

    // validate вернул 403 — просроченный токен. Отдельный флаг, не SessionStatus.
    public bool TokenRejected { get; init; }

    /// <summary>
    /// Only status and HTTP code are printed, so the session and login stay out of logs.
    /// </summary>
    public override string ToString() => $"SessionOutcome {{ Status = {Status}, ApiRootHttp = {ApiRootHttp} }}";
}
