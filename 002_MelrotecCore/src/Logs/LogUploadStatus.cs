/*
 * Upload results. All except Unauthorized have a same-named LogsResult case.
 */
namespace Melrotec.Core.Logs;

public enum LogUploadStatus
{
    Ok,
    Unauthorized,
    TooBig,
    Refused,
    RateLimited,
    Down,
}
