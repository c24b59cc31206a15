/*
 * Tests of the launcher's start: signing in through LoginViewModel against a fake auth handler,
 * the window's start with a saved session while the sign-in server is down, the single-instance
 * handshake, and the blocked screen when another launcher holds the game folder. The window's
 * private StartAsync is called by reflection so that the real start path runs. The down-server
 * case builds an installed pack by hand, with a manifest and an installed.json whose hashes match,
 * so the game can be judged playable.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Melrotec.Core;
using Melrotec.Core.Auth;
using Melrotec.Core.Errors;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Status;
using Melrotec.Platform;
using Melrotec.ViewModels;

namespace Melrotec.Tests;

public class StartTests
{
    /// <summary>The auth server's authenticate: one account, steve / right.</summary>
    private sealed class AuthServer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the request body is inspected. A body with "password":"right" gets a token for
            // Steve, and anything else gets 403.
            var body = await request.Content!.ReadAsStringAsync(ct);
            if (!body.Contains("\"password\":\"right\""))
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(
                    "{\"accessToken\":\"tok\",\"clientToken\":\"c\",\"selectedProfile\":{\"id\":\"0123\",\"name\":\"Steve\"}}",
                    Encoding.UTF8, "application/json"),
            };
        }
    }

    [Fact]
    public async Task Sign_in_shows_its_texts_and_a_right_password_signs_in()
    {
        // The client's delay returns at once, so none of its waits take time in the test.
        var sessions = new SessionService(new MemoryStore(),
            new DraslClient(new HttpClient(new AuthServer()), () => "c", delay: (_, _) => Task.CompletedTask));
        Session? signedIn = null;
        // The callback records the session handed over on success.
        var login = new LoginViewModel(sessions.AuthenticateAsync, s => signedIn = s);

        // With nothing filled in, the error is TextEmpty.
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal(LoginViewModel.TextEmpty, login.Error);

        login.Login = "steve";
        login.Password = "wrong";
        await login.SignInCommand.ExecuteAsync(null);
        // A 403 shows TextInvalid and clears the typed password.
        Assert.Equal(LoginViewModel.TextInvalid, login.Error);
        Assert.Equal(string.Empty, login.Password);

        login.Password = "right";
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Null(login.Error);
        Assert.Equal("Steve", signedIn?.ProfileName);
        Assert.Equal("tok", signedIn?.AccessToken);
    }

    [Fact]
    public async Task With_the_sign_in_server_down_a_saved_session_opens_the_main_screen()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(Path.Combine(dir.Path, "root"));
        // Ensure creates the layout's folders, so State and Instance exist for the files written
        // below.
        layout.Ensure();

        // Nothing installed: the main screen says so, without log buttons.
        var (broken, _) = await StartDown(layout, ServerStatus.Down);
        // With nothing installed, the sign-in error stays and there are no log buttons.
        Assert.Equal("Вход временно недоступен — попробуй позже", broken.ErrorText);
        Assert.False(broken.ShowLogActions);

        // The installed pack is whole; the game server answers with its login signal off: «Играть» will run it.
        Directory.CreateDirectory(Path.Combine(layout.Instance, "mods"));
        File.WriteAllText(Path.Combine(layout.Instance, "mods", "a.jar"), "mod");
        // Hash of the 3-byte "mod" content, matching the size and path listed in the manifest.
        var sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("mod")));
        var manifest = Encoding.UTF8.GetBytes("{\"schema\":1,\"version\":\"20261201-1200-gabcdef0\",\"minecraft\":\"1.21.1\","
            + "\"neoforge\":\"21.1.242\",\"objects\":\"/pack/objects/\",\"files\":[{\"path\":\"mods/a.jar\","
            + "\"sha256\":\"" + sha + "\",\"size\":3,\"mode\":\"pack\"}]}");
        // The manifest file is named after the version that installed.json points to.
        File.WriteAllBytes(Path.Combine(layout.State, "manifest-20261201-1200-gabcdef0.json"), manifest);
        // installed.json carries the SHA-256 of the exact manifest bytes, so the pack is checked
        // as whole.
        File.WriteAllText(Path.Combine(layout.State, "installed.json"), "{\"version\":\"20261201-1200-gabcdef0\","
            + "\"manifest_sha256\":\"" + Convert.ToHexStringLower(SHA256.HashData(manifest)) + "\",\"installed_at\":\"2026-12-01T12:00:00Z\"}");

        // The server answers with its secure signal off, so the verdict is PLAY and the play
        // command is enabled.
        var (ready, report) = await StartDown(layout, ServerStatus.Answered(0, 20, [], 0, SecureSignal.Off));
        Assert.Equal(LauncherErrors.TextDraslDownReady, ready.ReadyText);
        Assert.Null(ready.ErrorText);
        Assert.True(ready.PlayCommand.CanExecute(null));
        Assert.Equal("PLAY", report.Get("DRASL_DOWN_VERDICT"));

        // The game server does not answer either: no signal, so no launch.
        var (silent, silentReport) = await StartDown(layout, ServerStatus.Down);
        Assert.Equal(LauncherErrors.TextDraslDownSilent, silent.ErrorText);
        Assert.Equal("SILENT", silentReport.Get("DRASL_DOWN_VERDICT"));
    }

    /// <summary>The window's own start with a saved session and a sign-in server that does not answer.</summary>
    private static async Task<(MainViewModel, RunReport)> StartDown(GameLayout layout, ServerStatus server)
    {
        // The store already holds a session, so the start takes the saved-session path.
        var store = new MemoryStore(new Session("token", "client", "uuid", "Steve", "steve", DateTimeOffset.UtcNow));
        var report = RunReport.Detached();
        var boot = new StartupState(default, layout, new LayoutState(true, true, null), LauncherLog.None, report);
        // DownHandler makes the sign-in server fail to answer, and the zero delay keeps any
        // retries instant.
        var drasl = new DraslClient(new HttpClient(new PlayStepsTests.DownHandler()), () => "c",
            delay: (_, _) => Task.CompletedTask);
        // The probe gets the status supplied by the test and a pointer check that always reports
        // Same.
        var services = new LauncherServices(store, drasl, LauncherLog.None, report, null!, Layout: layout,
            DraslDownProbe: new DraslDownProbe((_, _) => Task.FromResult(server),
                (_, _, _, _, _, _, _) => Task.FromResult(PointerSeen.Same)));
        var window = new MainWindowViewModel(boot, services);
        // StartAsync is non-public. The object returned by Invoke is cast to Task and awaited.
        await (Task)typeof(MainWindowViewModel).GetMethod("StartAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, null)!;
        return (Assert.IsType<MainViewModel>(window.CurrentView), report);
    }

    [Fact]
    public async Task A_second_copy_asks_the_running_one_to_show_its_window()
    {
        // A unique name per run keeps leftover or parallel runs from sharing the mutex. "Local\\"
        // puts it in the session namespace.
        var name = "Local\\Melrotec.Test." + Guid.NewGuid().ToString("N");
        var signal = InstanceSignals.ForThisMachine();
        using var first = SingleInstance.TryAcquire(name, signal)!;
        var shown = new TaskCompletionSource();
        first.ShowRequested += () => shown.TrySetResult();
        // The first copy must be listening before the second one signals it.
        first.StartListening();

        // The second copy runs the same gate as Program.Main, on its own thread (a named mutex is
        // owned per thread).
        var decision = await Task.Run(() => StartupGate.Decide(
            acquireMutex: () => SingleInstance.TryAcquire(name, signal) is not null,
            acquireLock: () => true,
            signal: signal.Signal,
            syncOnly: false));

        // A second copy that is not sync-only exits with code 0.
        Assert.Equal(StartupDecision.SecondInstance, decision);
        Assert.Equal(0, Program.SecondInstanceExitCode(syncOnly: false));
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Exactly one show request reached the first copy.
        Assert.Equal(1, first.ShowSignals);
    }

    [Fact]
    public void A_folder_locked_by_another_launcher_gives_the_blocked_screen()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(dir.Path);
        using var other = new GameGuard(layout, SystemProcessProbe.Instance, LauncherLog.None);
        // The other guard takes the launcher lock first, so the second guard finds it held
        // elsewhere.
        other.AcquireLauncherLock();

        using var guard = new GameGuard(layout, SystemProcessProbe.Instance, LauncherLog.None);
        // The mutex succeeds but the lock check fails, which gives LockedElsewhere.
        var decision = StartupGate.Decide(() => true,
            () => guard.AcquireLauncherLock() != LauncherLockState.HeldElsewhere, () => { }, false);

        Assert.Equal(StartupDecision.LockedElsewhere, decision);
        // The report for a start blocked this way has no file path.
        Assert.Null(Program.ReportFor(layout, new LayoutState(true, true, null), decision).FilePath);
    }
}
