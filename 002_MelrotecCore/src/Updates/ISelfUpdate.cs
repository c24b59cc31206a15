/*
 * CheckAsync returns a version string, which DiscardDownloaded also takes. DownloadAsync reports
 * integer progress, and ApplyAndRestart is synchronous.
 */
namespace Melrotec.Core.Updates;

public interface ISelfUpdate
{
    bool IsInstalled { get; }
    Task<string> CheckAsync(CancellationToken ct);
    Task DownloadAsync(IProgress<int> progress, CancellationToken ct);
    void ApplyAndRestart();
    void DiscardDownloaded(string version);
}
