using System.Text.Json;
using Melrotec.Core.Log;

namespace Melrotec.Core.Game;

/// <summary>
/// Guards the game root: the launcher's folder lock (held while this launcher runs, so a launcher of
/// another Windows user can't work in the same folder) and game.json, the record of the game this
/// launcher started, so a restarted launcher knows the game still runs.
/// </summary>
public sealed class GameGuard : IDisposable
{
    public const string LockFileName = "launcher.lock";
    public const string GameFileName = "game.json";

    private readonly IProcessProbe _probe;
    private readonly LauncherLog _log;
    private readonly string _stateDir;
    private FileStream? _lock;

    /// <param name="stateDir">Where the lock and game.json live; null: the layout's state folder.</param>
    public GameGuard(GameLayout layout, IProcessProbe probe, LauncherLog log, string? stateDir = null)
    {
        _probe = probe;
        _log = log;
        _stateDir = stateDir ?? layout.State;
    }

    public string GameFile => Path.Combine(_stateDir, GameFileName);

    public LauncherLockState AcquireLauncherLock()
    {
        if (_lock is not null) return LauncherLockState.Own;
        try
        {
            Directory.CreateDirectory(_stateDir);
            _lock = new FileStream(Path.Combine(_stateDir, LockFileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return LauncherLockState.Own;
        }
        catch (IOException e) when (e is not DirectoryNotFoundException and not PathTooLongException)
        {
            // A sharing violation: another launcher holds the lock.
            _log.Warn("замок папки игры занят: " + e.GetType().Name);
            return LauncherLockState.HeldElsewhere;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.Error("замок папки игры не взять", e);
            return LauncherLockState.Failed;
        }
    }

    /// <summary>Records the started game; a null start time is read from the process.</summary>
    public void RecordGame(int pid, string exe, DateTime? startUtc)
    {
        var record = new GameRecord(pid, exe, startUtc ?? _probe.StartTimeUtc(pid));
        try
        {
            Directory.CreateDirectory(_stateDir);
            File.WriteAllText(GameFile, JsonSerializer.Serialize(record));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("game.json не записан: " + e.GetType().Name);
        }
    }

    public void ClearGame()
    {
        try { File.Delete(GameFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("game.json не стёрся: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// GameRunning only when the recorded pid is alive, runs the same executable and started at the
    /// recorded time; any other record is stale and removed.
    /// </summary>
    public GameGuardState Check()
    {
        if (!File.Exists(GameFile)) return GameGuardState.Clear;
        GameRecord? r = null;
        try { r = JsonSerializer.Deserialize<GameRecord>(File.ReadAllText(GameFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }

        if (r is not null && _probe.IsAlive(r.Pid)
            && string.Equals(_probe.Name(r.Pid), Path.GetFileNameWithoutExtension(r.Exe), StringComparison.OrdinalIgnoreCase)
            && r.StartUtc is { } start && _probe.StartTimeUtc(r.Pid) is { } liveStart
            && (liveStart - start).Duration() < TimeSpan.FromSeconds(2))
        {
            return GameGuardState.GameRunning;
        }

        _log.Info("game.json от прошлой игры — процесса нет, запись убрана");
        ClearGame();
        return GameGuardState.StaleCleared;
    }

    public static string ReportValue(LauncherLockState state) => state switch
    {
        LauncherLockState.Own => "OWN",
        LauncherLockState.HeldElsewhere => "HELD",
        _ => "FAILED",
    };

    public static string ReportValue(GameGuardState state) => state switch
    {
        GameGuardState.GameRunning => "GAME_RUNNING",
        GameGuardState.StaleCleared => "STALE_CLEARED",
        _ => "CLEAR",
    };

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }

    private sealed record GameRecord(int Pid, string Exe, DateTime? StartUtc);
}
