/*
 * Overall results of sending logs, adding Unsafe, Relogin and Cancelled to the upload statuses.
 */
namespace Melrotec.Core.Logs;

public enum LogsResult
{
    Ok,
    Unsafe,
    Refused,
    RateLimited,
    TooBig,
    Down,
    Relogin,
    Cancelled,
}
