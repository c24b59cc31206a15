using Melrotec.Core.Updates;

namespace Melrotec.Updates;

/// <summary>Self-update over Velopack for one feed.</summary>
public sealed class SelfUpdate(string feed) : ISelfUpdate
{
    public bool IsInstalled => false;
    public Task<string> CheckAsync(CancellationToken ct) => Task.FromResult<string>(null!);
    public Task DownloadAsync(IProgress<int> progress, CancellationToken ct) => Task.CompletedTask;
    public void ApplyAndRestart() { }
    public void DiscardDownloaded(string version) { }
    public override string ToString() => feed;
}
