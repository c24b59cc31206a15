namespace Melrotec.Core.Logs;

/// <summary>Ответ на загрузку посылки: статус, код ошибки и задержка до повтора.</summary>
public sealed record LogUploadReply(LogUploadStatus Status, string? Code = null, int? RetryAfterSeconds = null);
