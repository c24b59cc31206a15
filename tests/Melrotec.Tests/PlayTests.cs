/*
 * Tests the play steps and the main screen's play command. Steps builds a PlaySteps over a fresh
 * GameLayout whose auth client always fails and whose down probe reports the server Down, so every
 * session check takes the server-down path. FakeJava writes a shell script named java that stands
 * in for the NeoForge installer. It prints one JAVA_TOOL_OPTIONS line to stderr, may write a
 * version file under its fourth argument, and exits with the code given. PlayCommandTests give
 * MainViewModel a play delegate that returns a fixed PlayResult, then check which texts, flags and
 * callbacks follow from it.
 */
using Melrotec.Core.Auth;
using Melrotec.Core.Errors;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Status;
using Melrotec.ViewModels;

namespace Melrotec.Tests;

/// <summary>
/// Each test works under its own TempDir subfolder, so layouts and stores are never shared between
/// cases.
/// </summary>
public class PlayStepsTests
{
    /// <summary>An auth server that does not answer.</summary>
    internal sealed class DownHandler : HttpMessageHandler
    {
        /// <summary>
        /// Every request throws, so each DraslClient call ends as a network failure and never as an
        /// HTTP status.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("down");
    }

    /// <summary>
    /// When saved is given it seeds the MemoryStore, so CheckSessionAsync finds a stored session.
    /// The layout is returned so tests can put files into its Tools folder.
    /// </summary>
    private static (PlaySteps Steps, GameLayout Layout) Steps(string root, Session? saved = null)
    {
        var layout = new GameLayout(root);
        // The layout folders must exist before a test writes the installer jar into layout.Tools.
        layout.Ensure();
        // The delay callback returns a completed task at once, so any waits DraslClient makes
        // through it cost no time.
        var drasl = new DraslClient(new HttpClient(new DownHandler()), () => "client",
            delay: (_, _) => Task.CompletedTask);
        // The probe's two callbacks answer ServerStatus.Down and PointerSeen.Silent whatever
        // arguments they get.
        var services = new LauncherServices(new MemoryStore(saved), drasl, LauncherLog.None, RunReport.Detached(), null!,
            Layout: layout,
            DraslDownProbe: new DraslDownProbe((_, _) => Task.FromResult(ServerStatus.Down),
                (_, _, _, _, _, _, _) => Task.FromResult(PointerSeen.Silent)));
        // The SessionService shares services.Store and the same failing client, so it sees the
        // same saved session as PlaySteps.
        return (new PlaySteps(services, new SessionService(services.Store, drasl), layout), layout);
    }

    /// <summary>A "java" that plays the NeoForge installer: writes the version file and exits with the code given.</summary>
    private static string FakeJava(string dir, int exitCode, bool writeVersion)
    {
        // The script always has the same path, so a later FakeJava call in the same test replaces
        // the earlier script.
        var script = Path.Combine(dir, "java");
        // The stderr line is the one line the first install expects PickedUpLines to count. With
        // writeVersion, the script treats $4 as the game root and leaves an empty JSON version
        // file there.
        File.WriteAllText(script, "#!/bin/sh\n"
            + "echo 'Picked up JAVA_TOOL_OPTIONS: -Dx=1' >&2\n"
            + (writeVersion ? "mkdir -p \"$4/versions/neoforge-21.1.242\" && echo '{}' > \"$4/versions/neoforge-21.1.242/neoforge-21.1.242.json\"\n" : "")
            + "exit " + exitCode + "\n");
        // The owner execute bit lets the script start as a process. File.SetUnixFileMode throws on
        // Windows, so these tests need a Unix host with /bin/sh.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    [Fact]
    public async Task NeoForge_is_installed_by_the_tool_once_and_then_skipped()
    {
        using var dir = new TempDir();
        var (steps, layout) = Steps(Path.Combine(dir.Path, "root"));
        // The installer jar only has to exist, because the fake java never reads it.
        File.WriteAllText(Path.Combine(layout.Tools, GamePins.NeoForgeInstallerFile), "jar");
        var java = FakeJava(dir.Path, 0, writeVersion: true);

        // First run: the script writes the version and exits 0. The result is Ok, not a skip,
        // reported as path A, with the one stderr line counted.
        var first = await steps.InstallNeoForgeAsync(java, CancellationToken.None);
        Assert.True(first.Ok);
        Assert.False(first.SkippedAlready);
        Assert.Equal("A", first.PathName);
        Assert.Equal(1, first.PickedUpLines);

        // Second run: the version left by the first run is expected to make the step report
        // SkippedAlready.
        var second = await steps.InstallNeoForgeAsync(java, CancellationToken.None);
        Assert.True(second.Ok);
        Assert.True(second.SkippedAlready);
        RunReport.Detached().Set("NEO_PATH", second.PathName!);
    }

    [Fact]
    public async Task NeoForge_fails_when_the_installer_fails_or_leaves_no_version()
    {
        using var dir = new TempDir();
        var (steps, layout) = Steps(Path.Combine(dir.Path, "root"));

        // No installer jar is in Tools yet, so even a script that would succeed ends in
        // GameInstallException.
        await Assert.ThrowsAsync<GameInstallException>(() =>
            steps.InstallNeoForgeAsync(FakeJava(dir.Path, 0, true), CancellationToken.None));

        File.WriteAllText(Path.Combine(layout.Tools, GamePins.NeoForgeInstallerFile), "jar");
        // Exit 3 with no version file gives Ok false, ExitCode 3 and a non-null Error.
        var failed = await steps.InstallNeoForgeAsync(FakeJava(dir.Path, 3, writeVersion: false), CancellationToken.None);
        Assert.False(failed.Ok);
        Assert.Equal(3, failed.ExitCode);
        Assert.NotNull(failed.Error);

        // Exit 0 with no version file still fails, so success needs both a clean exit and the
        // version file.
        var silent = await steps.InstallNeoForgeAsync(FakeJava(dir.Path, 0, writeVersion: false), CancellationToken.None);
        Assert.False(silent.Ok);
    }

    [Fact]
    public async Task With_the_auth_server_down_the_emergency_branch_decides()
    {
        using var dir = new TempDir();
        var saved = new Session("token", "client", "uuid", "Steve", "steve", DateTimeOffset.UtcNow);

        // A saved session but nothing installed: no emergency launch, and no login prompt either.
        var (down, _) = Steps(Path.Combine(dir.Path, "a"), saved);
        // With the server down and nothing installed under root "a", the gate returns no session,
        // asks for no login and names the NoInstall row.
        var gate = await down.CheckSessionAsync(CancellationToken.None);
        Assert.Null(gate.Session);
        Assert.False(gate.NeedsLogin);
        Assert.Equal(DraslDownRow.NoInstall, gate.Row);

        // Nothing saved: the person signs in.
        var (none, _) = Steps(Path.Combine(dir.Path, "b"));
        // Root "b" has an empty store, so the only outcome expected is a login prompt.
        Assert.True((await none.CheckSessionAsync(CancellationToken.None)).NeedsLogin);
    }
}

public class PlayCommandTests
{
    /// <summary>
    /// The play delegate ignores its arguments and returns result. needsLogin and tooOld let each
    /// test count which screen callback fired.
    /// </summary>
    private static MainViewModel Main(PlayResult result, Action? needsLogin = null, Action? tooOld = null) =>
        new(new MainScreenOptions(OnTooOld: tooOld, OpenSendLogs: () => { }, GameRoot: "/root"), "Steve",
            play: (_, _) => Task.FromResult(result), needsLogin: needsLogin);

    [Fact]
    public async Task A_crash_shows_its_text_and_the_log_buttons()
    {
        // The crash result also carries exit code 3 and ErrorCode GameCrash, which the checks
        // below expect to enable the log buttons.
        var main = Main(new PlayResult(PlayOutcome.ExitedWithError, "Игра закрылась с ошибкой", 3, null)
            { ErrorCode = LauncherErrorCode.GameCrash });

        await main.PlayCommand.ExecuteAsync(null);

        Assert.Equal("Игра закрылась с ошибкой", main.ErrorText);
        Assert.True(main.ShowLogActions);
        Assert.True(main.CanSendLogs);
        // After the command finishes, the progress text is cleared and the command can run again.
        Assert.Null(main.ProgressText);
        Assert.True(main.PlayCommand.CanExecute(null));
    }

    [Fact]
    public async Task Outcomes_lead_to_their_screens_and_texts()
    {
        var login = 0;
        var old = 0;
        // NeedsLogin should call needsLogin, and TooOld should call OnTooOld; each counter must
        // end at exactly 1.
        await Main(new PlayResult(PlayOutcome.NeedsLogin, "Нужно войти заново", null, null), needsLogin: () => login++)
            .PlayCommand.ExecuteAsync(null);
        await Main(new PlayResult(PlayOutcome.TooOld, "x", null, null), tooOld: () => old++).PlayCommand.ExecuteAsync(null);
        Assert.Equal((1, 1), (login, old));

        // A GameRunning result shows its text as GuardMessage, not as an error.
        var running = Main(new PlayResult(PlayOutcome.GameRunning, LauncherErrors.TextGameRunning, null, null));
        await running.PlayCommand.ExecuteAsync(null);
        Assert.Equal(LauncherErrors.TextGameRunning, running.GuardMessage);
        Assert.Null(running.ErrorText);

        // An Exited result with code 0 and a fourth-field message shows that message as Warning,
        // with no error text.
        var stale = Main(new PlayResult(PlayOutcome.Exited, null, 0, "Не удалось проверить обновления"));
        await stale.PlayCommand.ExecuteAsync(null);
        Assert.Equal("Не удалось проверить обновления", stale.Warning);
        Assert.Null(stale.ErrorText);
    }
}
