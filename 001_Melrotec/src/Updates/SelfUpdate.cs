using System.Net;
using Melrotec.Core.Updates;
using Velopack;

namespace Melrotec.Updates;

/// <summary>
/// Self-update over Velopack's UpdateManager for one feed: a web address or a local folder. A feed
/// that is not there yet (no such folder, or the address answers 404) throws
/// SelfUpdateFeedMissingException. The manager is built on first use, so a process where
/// VelopackApp did not run fails on IsInstalled, which the flow reads as not installed.
/// </summary>
public sealed class SelfUpdate(string feed) : ISelfUpdate
{
    private readonly Lazy<Manager> _um = new(() => new Manager(feed));
    private UpdateInfo? _offer;

    public bool IsInstalled => _um.Value.IsInstalled;

    /// <summary>The offered version, or null when the feed has nothing newer.</summary>
    public async Task<string> CheckAsync(CancellationToken ct)
    {
        if (!IsWeb(feed) && !Directory.Exists(feed))
            throw new SelfUpdateFeedMissingException("папки ленты нет: " + feed);
        try
        {
            _offer = await _um.Value.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            throw new SelfUpdateFeedMissingException("ленты по адресу нет: " + feed, e);
        }

        return _offer?.TargetFullRelease.Version.ToString()!;
    }

    /// <summary>Downloads the full package of the offered version into Velopack's packages folder.</summary>
    public Task DownloadAsync(IProgress<int> progress, CancellationToken ct) =>
        _um.Value.DownloadUpdatesAsync(Offer, progress.Report, ct);

    /// <summary>Velopack's updater waits for this process to exit, applies and starts the launcher without arguments.</summary>
    public void ApplyAndRestart() => _um.Value.ApplyUpdatesAndRestart(Offer.TargetFullRelease);

    /// <summary>
    /// Deletes the downloaded package of that version from Velopack's packages folder, so it is
    /// neither pending nor reused; Velopack has no public call for it, so a subclass does it.
    /// </summary>
    public void DiscardDownloaded(string version) => _um.Value.Discard(version);

    public override string ToString() => feed;

    private UpdateInfo Offer => _offer ?? throw new InvalidOperationException("нет предложенной версии — сначала CheckAsync");

    private static bool IsWeb(string feed) =>
        Uri.TryCreate(feed, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    private sealed class Manager(string feed) : UpdateManager(feed)
    {
        public void Discard(string version)
        {
            if (Locator.PackagesDir is not { } dir) return;
            foreach (var p in Locator.GetLocalPackages())
                if (p.Version.ToString() == version)
                    File.Delete(Path.Combine(dir, p.FileName));
        }
    }
}
