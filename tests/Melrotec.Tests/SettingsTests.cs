/*
 * Tests of the settings panel and the game folder choice, driven through a real
 * MainWindowViewModel built over a temp folder and an in-memory session store. Each test builds a
 * window with Window(), reaches its main screen with MainScreen, which saves a session and calls
 * the window's private ShowMain, and opens the gear with Gear. The window's PickFolder delegate is
 * set to a fixed answer, so folder choices run without a dialog. Results are checked on the
 * view-model properties and on the settings file read back with LauncherSettingsFile.Load.
 */
using System.Reflection;
using Melrotec.Core.Auth;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Memory;
using Melrotec.Core.Settings;
using Melrotec.ViewModels;

namespace Melrotec.Tests;

/// <summary>
/// The settings panel and the game folder choice as the window wires them: the main screen the
/// window shows for a session, its gear, the window's folder picker replaced by a fixed answer.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class once per test, so each test gets its own fresh temp folder, and every
    /// path below lies under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melrotec-settings-").FullName;
    /// <summary>
    /// MainScreen saves its session here, and the forget-login test checks that the session is gone
    /// afterwards.
    /// </summary>
    private readonly MemoryStore _store = new();

    /// <summary>
    /// The config folder does not exist beforehand, so the first save has to create it. Until then
    /// Load sees no file.
    /// </summary>
    private string SettingsFile => Path.Combine(_dir, "config", LauncherSettingsFile.FileName);
    /// <summary>
    /// Passed both as the window's LauncherHome and as the fallback given to ResolveStartRoot.
    /// </summary>
    private string Home => Path.Combine(_dir, "home", GameDirChoice.GameFolderName);

    /// <summary>
    /// Recursive delete, so the config, home and games folders made by a test go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Slider_WritesMemoryGb_AutoWritesNull()
    {
        var settings = Gear(MainScreen());

        // A fractional slider value is stored as whole gigabytes: 5.4 reads back as 5.
        settings.SliderValue = 5.4;
        Assert.Equal(5, LauncherSettingsFile.Load(SettingsFile).MemoryGb);

        // Auto writes an explicit "memoryGb":null rather than leaving the key out, and the
        // raw-text check pins both the key name and that form.
        settings.AutoCommand.Execute(null);
        Assert.Contains("\"memoryGb\":null", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void MemoryTip_IsThePlanTextForThisPc_FollowingTheSlider()
    {
        // With a 16 GB plan there is no tip at all.
        var main = new MainViewModel(new MainScreenOptions(Memory: MemoryPlan.For(16, null)), "n");
        Assert.Null(main.MemoryTipText);

        // OnMemoryChanged swaps in the text of whichever plan it is given, so the tip follows the
        // slider: For(6, 4) gives the low-RAM text.
        main.OnMemoryChanged(MemoryPlan.For(6, 4));
        Assert.Equal(MemoryPlan.TextLowRam, main.MemoryTipText);

        main.OnMemoryChanged(MemoryPlan.For(10, null));
        Assert.Equal(MemoryPlan.TextCloseBrowser, main.MemoryTipText);
    }

    [Fact]
    public async Task FolderChoice_RefusesCyrillic_SavesValidRootKeepingMemory()
    {
        // Memory is seeded at 5 GB so the test can show that saving a folder keeps it.
        LauncherSettingsFile.Save(SettingsFile, new LauncherSettings(null, 5));
        var window = Window();
        var settings = Gear(MainScreen(window));

        // A folder named in Cyrillic is refused as non-ASCII. The panel shows the kept-folder text
        // and nothing is written to GameDir.
        window.PickFolder = () => Task.FromResult<string?>(Path.Combine(_dir, "Игры"));
        await settings.ChooseFolderCommand.ExecuteAsync(null);
        Assert.Equal((GameDirChoice.TextNonAscii, SettingsViewModel.TextFolderKept), (settings.FolderPickError, settings.FolderKeptText));
        Assert.Null(LauncherSettingsFile.Load(SettingsFile).GameDir);

        window.PickFolder = () => Task.FromResult<string?>(Path.Combine(_dir, "games"));
        await settings.ChooseFolderCommand.ExecuteAsync(null);
        // The saved root is the picked folder with GameFolderName appended, e.g.
        // <temp>/games/<GameFolderName>, not the picked folder itself.
        var root = Path.Combine(_dir, "games", GameDirChoice.GameFolderName);
        Assert.Null(settings.FolderPickError);
        Assert.Equal(new LauncherSettings(root, 5), LauncherSettingsFile.Load(SettingsFile));
        // What Program.Main starts in next time.
        Assert.Equal(root, GameDirChoice.ResolveStartRoot(LauncherSettingsFile.Load(SettingsFile), Home));
    }

    [Fact]
    public async Task RootNotReady_ShowsItsErrorAndTheButton_RefusalReplacesIt()
    {
        var ready = MainScreen();
        // With a ready layout the folder button is hidden.
        Assert.False(ready.CanChooseFolder);

        // A layout error makes Window build a not-ready LayoutState carrying that text and give
        // the services no Layout.
        var window = Window(layoutError: GameLayout.TextNotCreated);
        var main = MainScreen(window);
        Assert.True(main.CanChooseFolder);
        Assert.Equal(GameLayout.TextNotCreated, main.FolderError);

        window.PickFolder = () => Task.FromResult<string?>(Path.Combine(_dir, "Игры"));
        await main.ChooseFolderCommand.ExecuteAsync(null);
        // A refused pick replaces the layout error shown on the main screen.
        Assert.Equal(GameDirChoice.TextNonAscii, main.FolderError);

        // A valid pick is saved; the root of this run stays unprepared until the next start.
        window.PickFolder = () => Task.FromResult<string?>(Path.Combine(_dir, "games"));
        await main.ChooseFolderCommand.ExecuteAsync(null);
        // After a valid pick the layout error comes back, because only the saved setting changes
        // and the root of this run does not.
        Assert.Equal(GameLayout.TextNotCreated, main.FolderError);
        Assert.NotNull(LauncherSettingsFile.Load(SettingsFile).GameDir);
    }

    [Fact]
    public async Task FolderChoice_CancelledOrUnsaved_LeavesSettingsAlone()
    {
        var window = Window();
        var settings = Gear(MainScreen(window));

        // A null answer is a cancelled dialog: no error, and no settings file is created.
        window.PickFolder = () => Task.FromResult<string?>(null);
        await settings.ChooseFolderCommand.ExecuteAsync(null);
        Assert.Null(settings.FolderPickError);
        Assert.False(File.Exists(SettingsFile));

        Directory.CreateDirectory(SettingsFile); // a folder where the file goes: the save fails
        window.PickFolder = () => Task.FromResult<string?>(Path.Combine(_dir, "games"));
        await settings.ChooseFolderCommand.ExecuteAsync(null);
        // The failure text belongs to MainWindowViewModel, so the window reports the failed save
        // and the panel shows it.
        Assert.Equal(MainWindowViewModel.TextFolderNotSaved, settings.FolderPickError);
    }

    [Fact]
    public void ForgetLogin_ErasesTheSavedSession_AndShowsLogin()
    {
        var window = Window();
        var settings = Gear(MainScreen(window));

        // ForgetLoginCommand is nullable on the panel, hence the null-forgiving operator.
        settings.ForgetLoginCommand!.Execute(null);

        Assert.IsType<LoginViewModel>(window.CurrentView);
        Assert.Null(_store.Load());
    }

    /// <summary>
    /// Builds the window the way a start would. With no layoutError the layout is ready and handed
    /// to the services; otherwise it is marked not ready with that error. Physical memory is fixed
    /// at 16 GB through Ram.
    /// </summary>
    private MainWindowViewModel Window(string? layoutError = null)
    {
        var layout = new GameLayout(Path.Combine(_dir, "root", GameDirChoice.GameFolderName));
        var boot = new StartupState(default, layout, new LayoutState(layoutError is null, true, layoutError),
            LauncherLog.None, RunReport.Detached());
        var services = new LauncherServices(_store, new DraslClient(new HttpClient(), () => ""), LauncherLog.None,
            boot.Report, layoutError!,
            Layout: layoutError is null ? layout : null!,
            SettingsPath: SettingsFile,
            LauncherHome: Home,
            Memory: new Ram(16));
        return new MainWindowViewModel(boot, services);
    }

    /// <summary>The main screen the window shows once a session is there.</summary>
    private MainViewModel MainScreen(MainWindowViewModel? window = null)
    {
        window ??= Window();
        var session = new Session("token", "client", "id", "Steve", "steve", DateTimeOffset.UnixEpoch);
        _store.Save(session);
        // ShowMain is non-public and is found by name, so renaming it fails only at run time, as a
        // null from GetMethod.
        typeof(MainWindowViewModel).GetMethod("ShowMain", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [session, DraslDownRow.NotThisBranch]);
        // IsType also returns the view cast to MainViewModel.
        return Assert.IsType<MainViewModel>(window.CurrentView);
    }

    private static SettingsViewModel Gear(MainViewModel main)
    {
        // Opening the gear is what fills main.Settings, so it is read only after the command runs.
        main.OpenSettingsCommand.Execute(null);
        return main.Settings!;
    }

    private sealed class Ram(int gb) : IPhysicalMemory
    {
        /// <summary>
        /// The cast happens before the shift, so it is done in 64 bits: 16 &lt;&lt; 30 gives
        /// 17,179,869,184 bytes.
        /// </summary>
        public ulong? TotalBytes() => (ulong)gb << 30;
    }
}
