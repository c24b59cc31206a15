using Melrotec.Core.Sync;

namespace Melrotec.Core.Game;

/// <summary>One step of «Играть» for the progress line; Total 0 means no count is known.</summary>
public sealed record PlayProgress(PlayStage Stage, string Text, int Done, int Total)
{
    /// <summary>The sync's progress as the Sync stage's progress, with the sync stage's text.</summary>
    public static IProgress<SyncProgress> Bridge(IProgress<PlayProgress> to) =>
        new SyncBridge(to);

    private sealed class SyncBridge(IProgress<PlayProgress> to) : IProgress<SyncProgress>
    {
        public void Report(SyncProgress p) =>
            to.Report(new PlayProgress(PlayStage.Sync, GameRunner.SyncStageText(p), p.Done, p.Total));
    }
}
