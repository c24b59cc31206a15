/*
 * Two-way bundle check; Unsafe matches LogsResult.Unsafe and LauncherErrorCode.LogsUnsafe.
 */
namespace Melrotec.Core.Logs;

public enum LogBundleStatus
{
    Ok,
    Unsafe,
}
