/*
 * Sync progress stages, declared in order and ending with Done.
 */
namespace Melrotec.Core.Sync;

public enum SyncStage
{
    CheckingUpdates,
    CheckingFiles,
    Downloading,
    Done,
}
