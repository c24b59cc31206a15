/*
 * Pairs a manifest file or tool with its sync reason; Download says whether that reason needs
 * fetching, and tools skip Changed.
 */
using Melrotec.Core.Contract;

namespace Melrotec.Core.Sync;

public sealed record PlannedFile(ManifestFile File, SyncReason Reason)
{
    public bool Download => Reason is SyncReason.New or SyncReason.Changed or SyncReason.Corrupt;
}

public sealed record PlannedTool(ManifestTool Tool, SyncReason Reason)
{
    public bool Download => Reason is SyncReason.New or SyncReason.Corrupt;
}
