using System.Diagnostics;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core;
using Melrotec.Core.Auth;
using Melrotec.Core.Game;
using Melrotec.Core.Memory;
using Melrotec.Core.Settings;

namespace Melrotec.ViewModels;

/// <summary>
/// The window: the startup stage (self-update, session check), then one screen at a time — login,
/// main, too-old or blocked — and the send-logs overlay above them.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    public const string TextCheckingSession = "Проверяю вход…";

    private readonly StartupState _boot;
    private readonly LauncherServices _services;
    private readonly SessionService _sessions;
    private Session? _session;
    private bool _closeAfterGame;

    public MainWindowViewModel(StartupState boot, LauncherServices services)
    {
        _boot = boot;
        _services = services;
        _sessions = new SessionService(services.Store, services.Drasl, services.Log, services.ClientIds);
        WarningText = services.Overrides?.BannerText;
        Dispatcher.UIThread.Post(() => _ = StartAsync());
    }

    [ObservableProperty] public partial object? CurrentView { get; private set; }
    [ObservableProperty] public partial bool IsStageOnScreen { get; private set; } = true;
    [ObservableProperty] public partial string? StartupStatus { get; private set; }
    [ObservableProperty] public partial double StartupProgress { get; private set; }
    [ObservableProperty] public partial string? WarningText { get; private set; }
    [ObservableProperty] public partial string? UpdateBannerText { get; private set; }
    [ObservableProperty] public partial bool IsSendLogsOpen { get; private set; }
    [ObservableProperty] public partial SendLogsViewModel? SendLogs { get; private set; }

    /// <summary>The window, set by the view; the game run hides and shows it.</summary>
    public IGameWindow? GameWindow { get; set; }

    /// <summary>The window's folder picker, set by the view; null when cancelled.</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    /// <summary>Closes the window, set by the view.</summary>
    public Action? CloseAfterGame { get; set; }

    /// <summary>True while the game runs.</summary>
    public bool GameLive { get; private set; }

    /// <summary>Closing the window while the game runs only hides it; shutting down still closes.</summary>
    public static bool HideInsteadOfClose(bool gameLive, WindowCloseReason reason) =>
        gameLive && reason == WindowCloseReason.WindowClosing;

    /// <summary>The person closed the window during the game: the launcher closes once the game ends.</summary>
    public void OnCloseDuringGame() => _closeAfterGame = true;

    public void OnWindowActivated() => (CurrentView as MainViewModel)?.OnWindowActivated();

    private async Task StartAsync()
    {
        if (_boot.LockedElsewhere)
        {
            IsStageOnScreen = false;
            Show(new BlockedViewModel(() => CloseAfterGame?.Invoke()), "LOCKED_ELSEWHERE");
            return;
        }

        await RunSelfUpdateAsync();

        StartupStatus = TextCheckingSession;
        SessionOutcome outcome;
        try
        {
            outcome = await _sessions.EnsureSessionAsync();
        }
        catch (Exception e)
        {
            _boot.Log.Error("проверка входа при старте упала", e);
            outcome = new SessionOutcome(SessionStatus.Unavailable, null!, null!, 0, null!);
        }
        Set("SESSION", outcome.ReportValue);
        Set("AUTH_ROOT_HTTP", outcome.ApiRootHttp.ToString(CultureInfo.InvariantCulture));
        var down = await DraslDownAtStartAsync(outcome);
        StartupProgress = 100;
        IsStageOnScreen = false;

        if (outcome.CanPlay)
            ShowMain(outcome.Session);
        else if (down is not (DraslDownRow.NotThisBranch or DraslDownRow.NoSession))
            ShowMain(outcome.Session!, down);
        else
            ShowLogin(outcome.Session?.Login ?? outcome.Login, outcome.Status switch
            {
                SessionStatus.Relogin => LoginViewModel.TextRelogin,
                SessionStatus.Unavailable => LoginViewModel.TextUnavailable,
                _ => null,
            });
    }

    /// <summary>
    /// The sign-in server does not answer and the token was not refused: the emergency branch's row, as
    /// «Играть» collects it, recorded in the report.
    /// </summary>
    private async Task<DraslDownRow> DraslDownAtStartAsync(SessionOutcome outcome)
    {
        if (outcome.Status != SessionStatus.Unavailable || outcome.TokenRejected || _services.Layout is not { } layout)
            return DraslDownRow.NotThisBranch;
        var collected = await PlaySteps.CollectDraslDownAsync(_services, layout, outcome, CancellationToken.None);
        Set("DRASL_DOWN_ROW", ((int)collected.Row).ToString(CultureInfo.InvariantCulture));
        Set("DRASL_DOWN_VERDICT", DraslDown.ReportValue(collected.Row));
        if (collected.Signal is { } signal)
            Set("SLP_SECURE", Core.Status.ServerStatus.SecureReportValue(signal));
        return collected.Row;
    }

    private void ShowLogin(string? login = null, string? notice = null) =>
        Show(new LoginViewModel(_sessions.AuthenticateAsync, OnSignedIn, login, notice), "LOGIN");

    private void OnSignedIn(Session session)
    {
        _sessions.Remember(session);
        Set("SESSION", "AUTHENTICATED");
        ShowMain(session);
    }

    private void ShowMain(Session session, DraslDownRow down = DraslDownRow.NotThisBranch)
    {
        _session = session;
        var main = new MainViewModel(Options(), session.ProfileName ?? session.Login ?? string.Empty,
            forgetLogin: ForgetLogin, chooseFolder: ChooseFolderAsync, folderError: _services.LayoutError,
            play: _services.Layout is null ? null : PlayAsync,
            needsLogin: () => ShowLogin(_session?.Login, LoginViewModel.TextRelogin));
        if (down != DraslDownRow.NotThisBranch)
            main.ShowDraslDown(down);
        Show(main, "MAIN");
        // --autoplay: the first main screen with a session plays by itself.
        if (_boot.Autoplay && !_autoplayed)
        {
            _autoplayed = true;
            main.PlayCommand.Execute(null);
        }
    }

    private bool _autoplayed;

    /// <summary>One «Играть» through GameRunner with the launcher's own steps.</summary>
    private async Task<PlayResult> PlayAsync(IProgress<PlayProgress> progress, CancellationToken ct)
    {
        var layout = _services.Layout!;
        using var steps = new PlaySteps(_services, _sessions, layout);
        var runner = new GameRunner(layout, steps, GameWindow!, _boot.Log, _boot.Report,
            PlaySteps.ServerPort(_services.Overrides), guard: _services.Guard);
        SetPlayBusy(true);
        try
        {
            return await runner.RunAsync(new LiveProgress(this, progress), ct);
        }
        finally
        {
            SetPlayBusy(false);
            GameLive = false;
            if (_closeAfterGame)
                CloseAfterGame?.Invoke();
        }
    }

    /// <summary>Marks the game live, on the reporting thread, before the window hides.</summary>
    private sealed class LiveProgress(MainWindowViewModel owner, IProgress<PlayProgress> to) : IProgress<PlayProgress>
    {
        public void Report(PlayProgress value)
        {
            owner.GameLive = value.Stage is PlayStage.Launch or PlayStage.Running;
            to.Report(value);
        }
    }

    private void ShowTooOld() => Show(new TooOldViewModel(Options(), new RelayCommand(ForgetLogin)), "TOO_OLD");

    private void Show(object view, string screen)
    {
        CurrentView = view;
        Set("UI_SCREEN", screen);
    }

    /// <summary>What the main and too-old screens are built from.</summary>
    private MainScreenOptions Options()
    {
        var root = _services.Layout?.Root;
        var ram = Ram();
        return new MainScreenOptions(
            GameRoot: root,
            OpenPath: OpenPath,
            Memory: MemoryNow(ram),
            Settings: (forgetLogin, close) => NewSettings(ram, root, forgetLogin, close),
            OnTooOld: ShowTooOld,
            OpenSendLogs: OpenSendLogs,
            SendLogsBuilt: LauncherFeatures.SendLogs,
            PingServer: _services.StatusPing,
            StartStatusTimer: StartTimer,
            Report: Set,
            ServerStatusBuilt: LauncherFeatures.ServerStatus,
            NewsBuilt: LauncherFeatures.News,
            LoadNews: _services.NewsLoader is { } news ? () => news(CancellationToken.None) : null,
            SkinBuilt: LauncherFeatures.Skin,
            LoadSkin: _services.SkinLoader is { } skin && _session?.ProfileId is { } id ? ct => skin(id, ct) : null,
            Clock: () => DateTimeOffset.Now);
    }

    /// <summary>A timer on the window's thread; disposing it stops it.</summary>
    private static IDisposable StartTimer(TimeSpan period, Action tick)
    {
        var timer = new DispatcherTimer { Interval = period };
        timer.Tick += (_, _) => tick();
        timer.Start();
        return new TimerStop(timer);
    }

    private sealed class TimerStop(DispatcherTimer timer) : IDisposable
    {
        public void Dispose() => timer.Stop();
    }

    /// <summary>True while «Играть» runs: the game folder can't be changed then.</summary>
    public bool PlayBusy { get; private set; }

    private void SetPlayBusy(bool busy)
    {
        PlayBusy = busy;
        (CurrentView as BottomBarViewModel)?.Settings?.RefreshFolderLock();
    }

    private ulong? Ram() => (_services.Memory ?? GcPhysicalMemory.Instance).TotalBytes();

    /// <summary>The memory plan for this PC and the choice saved in settings.json.</summary>
    private MemoryChoice MemoryNow(ulong? ram) =>
        MemoryPlan.ForBytes(ram, LauncherSettingsFile.Load(SettingsPath).MemoryGb);

    private string SettingsPath => _services.SettingsPath ?? LauncherSettingsFile.DefaultPath();

    /// <summary>Opens a folder or a link with the system's opener.</summary>
    public static void OpenPath(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [path]))?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No opener on this machine: nothing opens, the launcher goes on.
        }
    }

    private void Set(string key, string value)
    {
        try { _boot.Report.Set(key, value); }
        catch (ArgumentException e) { _boot.Log.Error("отчёт last-run отказал ключу " + key, e); }
    }
}
