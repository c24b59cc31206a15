/*
 * Tests the startup self-update flow as MainWindowViewModel.SelfUpdateFlowFor wires it. Each test
 * instance gets its own temp GameLayout, deleted in Dispose, and a detached RunReport where the
 * flow records its SELFUPDATE keys. Services injects a SelfUpdater factory that stores the feed it
 * receives in _feed and returns FakeUpdate, which counts checks, downloads and applies. Memory
 * reads back the flow's key=value state file from the layout's State folder. Several tests run the
 * flow more than once over the same state, so a later run sees what the earlier one recorded.
 * Budgeted builds the flow directly with short time budgets.
 */
using Melrotec.Core;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Overrides;
using Melrotec.Core.Updates;
using Melrotec.Updates;
using Melrotec.ViewModels;
using Velopack;

namespace Melrotec.Tests;

/// <summary>
/// The startup self-update: SelfUpdateFlow as MainWindowViewModel.SelfUpdateFlowFor wires it, over
/// a fake updater unless the real Velopack one is the point.
/// </summary>
public sealed class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// Newer is Current with its third part raised by one, so it always compares as the next patch.
    /// </summary>
    private static readonly string Current = LauncherInfo.Version;
    private static readonly string Newer = NextPatch(Current);

    /// <summary>
    /// A GUID-named root per instance keeps state files apart, since xUnit creates a new instance
    /// for each test.
    /// </summary>
    private readonly GameLayout _layout =
        new(Path.Combine(Path.GetTempPath(), "melrotec-selfupdate-" + Guid.NewGuid().ToString("N")));
    private readonly RunReport _report = RunReport.Detached();
    private readonly FakeUpdate _fake = new();
    private string? _feed;

    /// <summary>
    /// Ensure creates the folders, including State, which the flow writes its state file into.
    /// </summary>
    public SelfUpdateTests() => _layout.Ensure();

    public void Dispose() => Directory.Delete(_layout.Root, true);

    [Fact]
    public async Task StartFromDotnetRun_RecordsNotInstalledOverTheWebFeed()
    {
        // Velopack's startup hook runs here with auto-apply off, so no pending update is applied
        // during the test.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var services = Services(null) with { SelfUpdater = null! };

        // Without the fake factory, the test host is expected to report NotInstalled while the
        // feed is still recorded as WEB.
        Assert.Equal(SelfUpdateResult.NotInstalled, await Flow(services).RunAsync());
        Assert.Equal("NOT_INSTALLED", _report.Get("SELFUPDATE"));
        Assert.Equal("WEB", _report.Get("SELFUPDATE_FEED"));
    }

    [Fact]
    public async Task FeedIsTheOverridesFolder_ElseWhereTheLauncherIsPublished()
    {
        // With an overrides feed folder, the factory receives that path and the report says LOCAL.
        // With no overrides, it receives MinLauncherGate.DownloadUrl and the report says WEB.
        await Flow(Services(@"C:\feed")).RunAsync();
        Assert.Equal((@"C:\feed", "LOCAL"), (_feed, _report.Get("SELFUPDATE_FEED")));

        await Flow().RunAsync();
        Assert.Equal((MinLauncherGate.DownloadUrl, "WEB"), (_feed, _report.Get("SELFUPDATE_FEED")));
    }

    [Fact]
    public async Task NotInstalledOrGameRunning_NeverAsksTheFeed()
    {
        // An updater that is not installed returns NotInstalled before any check.
        _fake.Installed = false;
        Assert.Equal(SelfUpdateResult.NotInstalled, await Flow().RunAsync());

        _fake.Installed = true;
        var guard = new GameGuard(_layout, new SystemProcessProbe(_ => false, _ => DateTime.UnixEpoch, _ => "java"),
            LauncherLog.None);
        // The recorded game process makes the flow return SkippedGame. Checks is still 0 after
        // both runs, so neither path asked the feed.
        guard.RecordGame(4242, "java.exe", DateTime.UnixEpoch);
        Assert.Equal(SelfUpdateResult.SkippedGame, await Flow(boot: Boot() with { Guard = guard }).RunAsync());
        Assert.Equal("SKIPPED_GAME", _report.Get("SELFUPDATE"));
        Assert.Equal(0, _fake.Checks);
    }

    [Fact]
    public async Task NothingNewerOrNoFeedYet_PlaysOnWithoutDownloading()
    {
        // No offer (null), and then an offer equal to Current, both give None.
        Assert.Equal(SelfUpdateResult.None, await Flow().RunAsync());

        _fake.Offer = Current;
        Assert.Equal(SelfUpdateResult.None, await Flow().RunAsync());

        // A feed-missing exception from the check maps to NoFeed, and nothing is downloaded in any
        // of the three runs.
        _fake.Check = _ => Task.FromException<string?>(new SelfUpdateFeedMissingException("нет"));
        Assert.Equal(SelfUpdateResult.NoFeed, await Flow().RunAsync());
        Assert.Equal("NO_FEED", _report.Get("SELFUPDATE"));
        Assert.Equal(0, _fake.Downloads);
    }

    [Fact]
    public async Task VelopackUpdater_MissingLocalFolderIsAMissingFeed()
    {
        var missing = Path.Combine(_layout.Root, "no-feed");
        // The real SelfUpdate pointed at a folder that does not exist throws
        // SelfUpdateFeedMissingException from CheckAsync.
        await Assert.ThrowsAsync<SelfUpdateFeedMissingException>(() => new SelfUpdate(missing).CheckAsync(default));
    }

    [Fact]
    public async Task NewerOffered_DownloadsWithProgressMarksApplyingAndApplies()
    {
        _fake.Offer = Newer;
        var seen = new List<int>();

        // SyncProgress reports inline, unlike Progress<T>, which posts to a context. This way
        // every value is in seen before the awaited run returns.
        var result = await Flow().RunAsync(new SyncProgress(p => seen.Add(p.Percent)));

        Assert.Equal(SelfUpdateResult.Applying, result);
        Assert.Equal("APPLYING", _report.Get("SELFUPDATE"));
        Assert.Equal((1, 1), (_fake.Downloads, _fake.Applies));
        // After removing duplicates the values are 0, then the fake download's 50 and 100.
        Assert.Equal(new[] { 0, 50, 100 }, seen.Distinct());
        // The state file records the pending apply as APPLYING, from Current to Newer.
        Assert.Equal(("APPLYING", Current, Newer), Memory());
    }

    [Fact]
    public async Task WithoutALayout_NothingIsApplied()
    {
        _fake.Offer = Newer;
        // With no layout, a newer offer gives Failed and ApplyAndRestart is never called.
        Assert.Equal(SelfUpdateResult.Failed, await Flow(Services(null) with { Layout = null! }).RunAsync());
        Assert.Equal(0, _fake.Applies);
    }

    [Fact]
    public async Task SilentFeedTimesOut_StalledDownloadFails()
    {
        // A check that never completes runs past the 50 ms budget and gives Timeout.
        _fake.Check = _ => new TaskCompletionSource<string?>().Task;
        Assert.Equal(SelfUpdateResult.Timeout, await Budgeted(check: TimeSpan.FromMilliseconds(50)).RunAsync());

        _fake.Check = _ => Task.FromResult<string?>(Newer);
        // The download waits until it is cancelled. The 100 ms stall budget cancels it, so the
        // result is Failed, FAILED is recorded and nothing is applied.
        _fake.Download = (_, ct) => Task.Delay(Timeout.Infinite, ct);
        Assert.Equal(SelfUpdateResult.Failed, await Budgeted(stall: TimeSpan.FromMilliseconds(100)).RunAsync());
        Assert.Equal(("FAILED", Current, Newer), Memory());
        Assert.Equal(0, _fake.Applies);
    }

    [Fact]
    public async Task RepeatedFailures_DeferThatVersionButNotANewerOne()
    {
        _fake.Offer = Newer;
        // Every download throws. After two failed runs for Newer, the third run returns Deferred
        // without downloading.
        _fake.Download = (_, _) => throw new IOException("обрыв");
        await Flow().RunAsync();
        await Flow().RunAsync();
        Assert.Equal(2, _fake.Downloads);

        Assert.Equal(SelfUpdateResult.Deferred, await Flow().RunAsync());
        Assert.Equal(2, _fake.Downloads);

        // A version past Newer is not deferred, so the download count rises to 3.
        _fake.Offer = NextPatch(Newer);
        await Flow().RunAsync();
        Assert.Equal(3, _fake.Downloads);
    }

    [Fact]
    public async Task ApplyThatNeverCameUp_IsDiscardedAndCounted()
    {
        _fake.Offer = Newer;
        // The fake apply does not restart, so the next run still starts on Current with APPLYING
        // left for Newer. That run discards the Newer download, records APPLY_FAILED and does not
        // apply again.
        await Flow().RunAsync();

        // The restart came back on the same version: APPLYING is still in the state file.
        Assert.Equal(SelfUpdateResult.Failed, await Flow().RunAsync());
        Assert.Equal(new[] { Newer }, _fake.Discarded);
        Assert.Equal(("APPLY_FAILED", Current, Newer), Memory());
        Assert.Equal(1, _fake.Applies);
    }

    private StartupState Boot() =>
        new(default, _layout, new LayoutState(true, true, null), LauncherLog.None, _report);

    /// <summary>
    /// A feed folder becomes the fourth LauncherOverrides argument. The factory records every feed
    /// it receives in _feed.
    /// </summary>
    private LauncherServices Services(string? feedDir) =>
        new(null!, null!, LauncherLog.None, _report, null!,
            Layout: _layout,
            Overrides: feedDir is null ? OverridesLoad.None : new OverridesLoad(new LauncherOverrides(null, null, null, feedDir), null),
            SelfUpdater: feed =>
            {
                _feed = feed;
                return _fake;
            });

    /// <summary>
    /// Flow goes through the production wiring, which keeps the flow's own time budgets.
    /// </summary>
    private SelfUpdateFlow Flow(LauncherServices? services = null, StartupState? boot = null) =>
        MainWindowViewModel.SelfUpdateFlowFor(boot ?? Boot(), services ?? Services(null));

    /// <summary>The wiring keeps the flow's own budgets (10 s, 90 s); these are shortened.</summary>
    private SelfUpdateFlow Budgeted(TimeSpan? check = null, TimeSpan? stall = null) =>
        new(_fake, SelfUpdateFeedKind.Web, Current, () => false, LauncherLog.None, _report, _layout.State, check, stall);

    private (string?, string?, string?) Memory()
    {
        // Each line is split at its first '=' only, so values may contain '='. A repeated key
        // would make ToDictionary throw.
        var p = File.ReadAllLines(Path.Combine(_layout.State, SelfUpdateFlow.FileName))
            .Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        return (p["SELFUPDATE_RESULT"], p["SELFUPDATE_FROM"], p["SELFUPDATE_TO"]);
    }

    private static string NextPatch(string v)
    {
        // NextPatch needs at least three dot-separated parts with a numeric third: "1.2.3" becomes
        // "1.2.4". Any fourth part is dropped.
        var parts = v.Split('.');
        return $"{parts[0]}.{parts[1]}.{int.Parse(parts[2]) + 1}";
    }

    private sealed class SyncProgress(Action<SelfUpdateProgress> report) : IProgress<SelfUpdateProgress>
    {
        public void Report(SelfUpdateProgress value) => report(value);
    }

    /// <summary>
    /// The public fields let a test change answers between runs of the same flow.
    /// </summary>
    private sealed class FakeUpdate : ISelfUpdate
    {
        public bool Installed = true;
        public string? Offer;
        public Func<CancellationToken, Task<string?>>? Check;
        /// <summary>
        /// The default download reports 50 and then 100, and finishes at once.
        /// </summary>
        public Func<IProgress<int>, CancellationToken, Task> Download = (p, _) =>
        {
            p.Report(50);
            p.Report(100);
            return Task.CompletedTask;
        };
        public int Checks, Downloads, Applies;
        public List<string> Discarded = [];

        public bool IsInstalled => Installed;

        public Task<string> CheckAsync(CancellationToken ct)
        {
            Checks++;
            // Check, when set, replaces Offer. A null Offer is passed on as a null version, which
            // the flow treats as nothing newer.
            return (Check ?? (_ => Task.FromResult(Offer)))(ct)!;
        }

        public Task DownloadAsync(IProgress<int> progress, CancellationToken ct)
        {
            Downloads++;
            return Download(progress, ct);
        }

        public void ApplyAndRestart() => Applies++;

        public void DiscardDownloaded(string version) => Discarded.Add(version);
    }
}
