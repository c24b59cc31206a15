/*
 * Self-update results, with NotInstalled, None, Timeout, NoFeed, SkippedGame and Deferred kept
 * apart from Failed.
 */
namespace Melrotec.Core.Updates;

public enum SelfUpdateResult
{
    NotInstalled,
    None,
    Applying,
    Failed,
    Timeout,
    NoFeed,
    SkippedGame,
    Deferred,
}
