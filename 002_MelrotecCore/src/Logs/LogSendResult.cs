namespace Melrotec.Core.Logs;

/// <summary>Исход посылки логов: код, текст для пользователя и счётчики архива.</summary>
public sealed record LogSendResult(
    LogsResult Result,
    string? Code,
    string Text,
    int Files = 0,
    int Dropped = 0,
    long Bytes = 0)
{
    /// <summary>Значение ключа <c>LOGS_RESULT</c> в отчёте.</summary>
    public string ReportValue => Result switch
    {
        LogsResult.RateLimited => "RATE_LIMITED",
        LogsResult.TooBig => "TOO_BIG",
        _ => Result.ToString().ToUpperInvariant(),
    };
}
