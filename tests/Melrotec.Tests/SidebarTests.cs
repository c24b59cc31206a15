/*
 * Tests of the main screen's sidebar, covering server status, news and skin, each fed by a loader
 * delegate in MainScreenOptions. Main() builds the view model with the report's Set and a list of
 * opened paths in place of the real ones, so each test can check both the visible properties and
 * the keys written to a detached RunReport. Loaders that return completed tasks are checked right
 * after construction. Tests that use a real socket or a failing HttpClient poll with Until before
 * they check.
 */
using System.Net.Sockets;
using System.Text;
using Melrotec.Core.Log;
using Melrotec.Core.News;
using Melrotec.Core.Skin;
using Melrotec.Core.Status;
using Melrotec.ViewModels;

namespace Melrotec.Tests;

public sealed class SidebarTests
{
    /// <summary>
    /// Detached, so keys are only held in memory for Get to read back.
    /// </summary>
    private readonly RunReport _report = RunReport.Detached();
    /// <summary>
    /// Collects every path or link the view model asks to open, instead of launching anything.
    /// </summary>
    private readonly List<string> _opened = [];

    /// <summary>
    /// `with` swaps only Report and OpenPath and keeps whatever loaders the test passed in.
    /// </summary>
    private MainViewModel Main(MainScreenOptions options) =>
        new(options with { Report = _report.Set, OpenPath = _opened.Add }, "Steve_Miner");

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 400 times at 25 ms, about 10 seconds. On timeout it returns quietly and the
        // asserts that follow fail.
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
    }

    [Fact]
    public void Status_ShownReportedAndPingedAgainOnTheTimer()
    {
        var pings = 0;
        Action? tick = null;
        var vm = Main(new MainScreenOptions(
            PingServer: _ =>
            {
                pings++;
                return Task.FromResult(ServerStatus.Answered(3, 20, ["Kuzya", "Marina_01", "Steve_Miner"], 0));
            },
            StartStatusTimer: (period, t) =>
            {
                Assert.Equal(MainViewModel.StatusPeriod, period);
                // The tick is kept so the test can fire the timer by hand.
                tick = t;
                return new MemoryStream();
            }));

        // The ping task is already complete, so the status is in place as soon as construction
        // returns.
        Assert.True(vm.ShowSidebar && vm.HasServerStatus && vm.IsServerOnline && !vm.IsServerOffline);
        Assert.Equal("Сервер работает", vm.ServerStatusText);
        // The count of 3 comes from the first number in Answered and matches the three names.
        Assert.Equal(" · играют 3:", vm.PlayersText);
        Assert.Equal("Kuzya, Marina_01, Steve_Miner", vm.ServerNamesText);
        Assert.Equal("UP", _report.Get("SLP_STATUS"));
        Assert.Equal("3", _report.Get("SLP_ONLINE"));

        // The construction ping plus this tick make 2 pings.
        tick!();
        Assert.Equal(2, pings);
    }

    [Fact]
    public async Task Status_PingFailure_ShowsOffline()
    {
        // Nothing listens on this port, so the ping fails.
        var port = TempDir.FreePort();

        var vm = Main(new MainScreenOptions(PingServer: new ServerListPing("127.0.0.1", port).PingAsync));
        // SLP_ONLINE is written once the failed ping has been handled.
        await Until(() => _report.Get("SLP_ONLINE") != null);

        Assert.True(vm.IsServerOffline && !vm.IsServerOnline);
        Assert.Equal("Сервер не отвечает", vm.ServerStatusText);
        // Going offline clears the player count and the name list rather than showing zero.
        Assert.Null(vm.PlayersText);
        Assert.Null(vm.ServerNamesText);
        Assert.Equal("DOWN", _report.Get("SLP_STATUS"));
        Assert.Equal("0", _report.Get("SLP_ONLINE"));
    }

    [Fact]
    public void News_ItemsShownAndLinkOpensThroughOpenPath()
    {
        // Two items, and only the first has a link.
        var feed = NewsFeed.Parse(Encoding.UTF8.GetBytes("""
            {"schema":1,"items":[
              {"date":"2025-06-14","title":"Сборка обновлена","link":"https://launcher-site.example/news/a"},
              {"date":"2025-05-20","title":"Открытие сезона"}]}
            """));
        var vm = Main(new MainScreenOptions(LoadNews: () => Task.FromResult(feed)));

        Assert.True(vm.HasNews);
        Assert.Equal(["Сборка обновлена", "Открытие сезона"], vm.News.Select(n => n.Title));
        // An item with no link gets an open command that cannot run.
        Assert.False(vm.News[1].OpenCommand.CanExecute(null));
        vm.News[0].OpenCommand.Execute(null);
        Assert.Equal(["https://launcher-site.example/news/a"], _opened);
        Assert.Equal("OK", _report.Get("NEWS_RESULT"));
        Assert.Equal("2", _report.Get("NEWS_ITEMS"));
    }

    [Fact]
    public void Skin_LoadedReportedReloadedOnActivationAndChangeOpensThePage()
    {
        var loads = 0;
        // With a cape present, SKIN_CAPE is reported as 1, and Slim maps to the "slim" model.
        var own = new SkinProfile([1, 2, 3], [4], Slim: true, SkinResult.Own);
        var vm = Main(new MainScreenOptions(LoadSkin: _ =>
        {
            loads++;
            return Task.FromResult(own);
        }));

        Assert.Same(own, vm.SkinProfile);
        Assert.Equal("OWN", _report.Get("SKIN_RESULT"));
        Assert.Equal("slim", _report.Get("SKIN_MODEL"));
        Assert.Equal("1", _report.Get("SKIN_CAPE"));

        // Window activation loads the skin again: construction plus activation make 2 loads.
        vm.OnWindowActivated();
        Assert.Equal(2, loads);

        vm.ChangeSkinCommand.Execute(null);
        // The change-skin button opens the auth server's web user page through OpenPath.
        Assert.Equal(["https://auth.launcher.example/web/user"], _opened);
    }

    [Fact]
    public async Task NewsAndSkin_ServerDown_FallBackWithoutError()
    {
        // Every request throws HttpRequestException, like a refused connection.
        var down = new HttpClient(new Refusing());
        var vm = Main(new MainScreenOptions(
            LoadNews: () => NewsFeed.FetchAsync(down),
            LoadSkin: ct => new SkinProfileClient(down).LoadAsync("786cb304912246cb9e027e09b45218da", ct)));
        // Waits until both loaders have reported, since they finish independently.
        await Until(() => _report.Get("SKIN_CAPE") != null && _report.Get("NEWS_ITEMS") != null);

        Assert.False(vm.HasNews);
        Assert.Equal("DOWN", _report.Get("NEWS_RESULT"));
        Assert.Equal("0", _report.Get("NEWS_ITEMS"));
        // A failed skin load falls back to SkinProfile.Down, which reports the classic model and
        // no cape.
        Assert.Equal(SkinProfile.Down, vm.SkinProfile);
        Assert.Equal("DOWN", _report.Get("SKIN_RESULT"));
        Assert.Equal("classic", _report.Get("SKIN_MODEL"));
        Assert.Equal("0", _report.Get("SKIN_CAPE"));
    }

    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("connection refused");
    }
}
