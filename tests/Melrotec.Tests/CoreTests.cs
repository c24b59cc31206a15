using System.Net.Sockets;
using System.Text;
using CmlLib.Core.Version;
using Melrotec.Core.Auth;
using Melrotec.Core.Contract;
using Melrotec.Core.Game;
using Melrotec.Core.Log;
using Melrotec.Core.Prepare;
using Melrotec.Core.Sync;

namespace Melrotec.Tests;

/// <summary>A folder under the system temp that goes away with the test.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each call makes a new uniquely named folder, so tests running in parallel never share a
    /// root.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("melrotec-test-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>A session store in memory, holding the session given, if any.</summary>
public sealed class MemoryStore(Session? saved = null) : ISessionStore
{
    public Session? Load() => saved;
    public void Save(Session session) => saved = session;
    /// <summary>
    /// Load returns null after this, as for a store that never had a session.
    /// </summary>
    public void Forget() => saved = null;
}

public class GameLayoutTests
{
    [Fact]
    public void Ensure_creates_the_root_folders_and_temp_goes_inside_the_root()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(System.IO.Path.Combine(dir.Path, "Melrotec"));

        var state = layout.Ensure();

        Assert.True(state.Ok);
        Assert.Null(state.Error);
        foreach (var folder in new[] { layout.Instance, layout.Tools, layout.State, layout.Logs, layout.Tmp, layout.Runtime })
            Assert.True(Directory.Exists(folder), folder);
        Assert.Equal(System.IO.Path.Combine(layout.Tools, GamePins.AuthlibInjectorFile), layout.AuthlibJar);
        Assert.Equal(layout.Instance, layout.MinecraftPath.BasePath);
        Assert.Equal(layout.Runtime, layout.MinecraftPath.Runtime);

        // RedirectTemp changes process-wide variables that other tests in the process would also
        // see. The finally block puts TMPDIR back and clears TMP and TEMP.
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            layout.RedirectTemp();
            Assert.True(layout.TempInsideRoot());
        }
        finally
        {
            foreach (var name in new[] { "TMP", "TEMP", "TMPDIR" })
                Environment.SetEnvironmentVariable(name, name == "TMPDIR" ? saved : null);
        }
    }

    [Fact]
    public void A_non_ascii_root_is_refused_and_not_created()
    {
        using var dir = new TempDir();
        // The Cyrillic folder name is what makes the root non-ASCII. The test also checks that
        // nothing is created for it.
        var root = System.IO.Path.Combine(dir.Path, "Игра");

        var state = new GameLayout(root).Ensure();

        Assert.False(state.Ok);
        Assert.False(state.RootAscii);
        Assert.NotNull(state.Error);
        Assert.False(Directory.Exists(root));
    }
}

public class GameGuardTests
{
    /// <summary>
    /// Only livePid counts as alive. Any other pid has no start time and a null name.
    /// </summary>
    private sealed class Probe(int livePid, string name, DateTime start) : IProcessProbe
    {
        public bool IsAlive(int pid) => pid == livePid;
        public DateTime? StartTimeUtc(int pid) => pid == livePid ? start : null;
        public string Name(int pid) => pid == livePid ? name : null!;
    }

    [Fact]
    public void The_folder_lock_is_held_until_released()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(dir.Path);
        var probe = new Probe(0, "java", DateTime.UtcNow);

        // Disposing the first guard releases the folder lock, which is why the third guard gets
        // Own again.
        using (var first = new GameGuard(layout, probe, LauncherLog.None))
        {
            Assert.Equal(LauncherLockState.Own, first.AcquireLauncherLock());
            using var second = new GameGuard(layout, probe, LauncherLog.None);
            Assert.Equal(LauncherLockState.HeldElsewhere, second.AcquireLauncherLock());
        }

        using var third = new GameGuard(layout, probe, LauncherLog.None);
        Assert.Equal(LauncherLockState.Own, third.AcquireLauncherLock());
    }

    [Fact]
    public void Check_tells_a_running_game_from_a_stale_record()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(dir.Path);
        // A fixed start time, so the recorded time and the probe's time are exactly equal.
        var start = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var guard = new GameGuard(layout, new Probe(42, "java", start), LauncherLog.None);

        Assert.Equal(GameGuardState.Clear, guard.Check());

        // With no start time recorded, a live pid whose process name is java counts as the running
        // game.
        guard.RecordGame(42, "/x/runtime/bin/java", null);
        Assert.Equal(GameGuardState.GameRunning, guard.Check());

        // The same pid reused by another program is not the game.
        guard.RecordGame(42, "/x/runtime/bin/javaw.exe", start);
        // A fresh guard reads the same record from disk. The name bash does not match, so the
        // record is dropped and its file deleted.
        var reused = new GameGuard(layout, new Probe(42, "bash", start), LauncherLog.None);
        Assert.Equal(GameGuardState.StaleCleared, reused.Check());
        Assert.False(File.Exists(guard.GameFile));

        // Pid 7 is not alive. The first Check clears the record, and the second finds nothing
        // left.
        guard.RecordGame(7, "/x/runtime/bin/java", start);
        Assert.Equal(GameGuardState.StaleCleared, guard.Check());
        Assert.Equal(GameGuardState.Clear, guard.Check());
    }

    [Fact]
    public void Report_values_are_the_ones_the_report_accepts()
    {
        // Every state of both enums goes through Set. The test's only other check is the HELD
        // value.
        var report = RunReport.Detached();
        foreach (var s in Enum.GetValues<LauncherLockState>())
            report.Set("LAUNCHER_LOCK", GameGuard.ReportValue(s));
        foreach (var s in Enum.GetValues<GameGuardState>())
            report.Set("GAME_GUARD", GameGuard.ReportValue(s));
        Assert.Equal("HELD", GameGuard.ReportValue(LauncherLockState.HeldElsewhere));
    }
}

public class TomlKeyApplierTests
{
    private static ManifestKey Key(string section, string key, ManifestKeyValue value) =>
        new("config/mod.toml", section, key, value, "");

    [Fact]
    public void Only_missing_keys_are_added_and_a_second_run_finds_them_all()
    {
        // The multi-line array under [client] forces an added key to go after its closing bracket,
        // not inside it. Compare the assertion "]\nvolume = 5\n\n[server]".
        var text = "# settings\n[client]\nshowTips = false\nlist = [\n  \"a\",\n  \"b\"\n]\n\n[server]\nport = 1\n";
        var keys = new List<ManifestKey>
        {
            Key("client", "showTips", ManifestKeyValue.Of(true)),
            Key("client", "volume", ManifestKeyValue.Of(5)),
            Key("hud", "name", ManifestKeyValue.Of("x \"y\"")),
        };

        // The "\r\n" passed here does not show in the output: an existing file keeps its own "\n"
        // endings. Only a new file uses the given ending, as the test below shows.
        var first = TomlKeyApplier.ApplyBytes(Encoding.UTF8.GetBytes(text), keys, "\r\n");

        // Outcomes come in key order. showTips already exists, and its false value stays even
        // though the key gives true. volume goes into [client]. [hud] is appended at the end. That
        // makes Added 2.
        Assert.Equal([KeyOutcome.Already, KeyOutcome.AddedToSection, KeyOutcome.SectionAdded],
            first.Result.Keys.Select(k => k.Outcome));
        Assert.Equal(2, first.Result.Added);
        var written = Encoding.UTF8.GetString(first.NewBytes!);
        Assert.Contains("showTips = false", written);
        Assert.Contains("]\nvolume = 5\n\n[server]", written);
        Assert.EndsWith("[hud]\nname = \"x \\\"y\\\"\"\n", written);

        // Running on the output finds every key, so NewBytes is null and there is nothing to
        // write.
        var second = TomlKeyApplier.ApplyBytes(first.NewBytes, keys, "\n");
        Assert.Null(second.NewBytes);
        Assert.All(second.Result.Keys, k => Assert.Equal(KeyOutcome.Already, k.Outcome));
    }

    [Fact]
    public void A_missing_file_is_created_and_a_broken_one_is_refused()
    {
        var keys = new List<ManifestKey> { Key("client", "a", ManifestKeyValue.Of(1)) };

        // Null bytes stand for a file that does not exist yet.
        var created = TomlKeyApplier.ApplyBytes(null, keys, "\r\n");
        Assert.Equal("[client]\r\na = 1\r\n", Encoding.UTF8.GetString(created.NewBytes!));
        Assert.Equal(KeyOutcome.FileCreated, created.Result.Keys[0].Outcome);

        // One line that cannot be parsed refuses the whole file, and nothing is written.
        var refused = TomlKeyApplier.ApplyBytes(Encoding.UTF8.GetBytes("[client]\nnot a toml line\n"), keys, "\n");
        Assert.True(refused.Result.Refused);
        Assert.Null(refused.NewBytes);
        Assert.Equal(KeyOutcome.ParseRefused, refused.Result.Keys[0].Outcome);
    }

    [Fact]
    public void A_value_and_a_table_under_one_name_conflict()
    {
        // A key hud under [client] clashes with a table [client.hud]. [client.hudx] only shares a
        // prefix, so it does not clash.
        Assert.True(TomlKeyApplier.KeysConflict([
            Key("client", "hud", ManifestKeyValue.Of(true)), Key("client.hud", "size", ManifestKeyValue.Of(2))]));
        Assert.False(TomlKeyApplier.KeysConflict([
            Key("client", "hud", ManifestKeyValue.Of(true)), Key("client.hudx", "size", ManifestKeyValue.Of(2))]));
    }
}

public class LoopbackRealmsTrapTests
{
    [Fact]
    public async Task The_trap_counts_connections_and_a_taken_port_is_busy()
    {
        var port = TempDir.FreePort();

        using var trap = LoopbackRealmsTrap.Start(port);
        Assert.Equal(RealmsGuardState.Trap, trap.State);
        using (var client = new TcpClient())
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port);
        // The trap counts hits on its own accept loop, so the test polls for up to 50 × 20 ms = 1
        // s.
        for (var i = 0; i < 50 && trap.Hits == 0; i++)
            await Task.Delay(20);
        Assert.Equal(1, trap.Hits);

        // A second trap on a port already in use reports PortBusy instead of throwing.
        using var second = LoopbackRealmsTrap.Start(port);
        Assert.Equal(RealmsGuardState.PortBusy, second.State);
    }
}

public class LaunchArgsTests
{
    private static LaunchRequest Request(GameLayout layout, bool emergency, string? meta) => new()
    {
        Layout = layout,
        Version = new MinecraftVersion
        {
            Id = GamePins.NeoForgeVersionId,
            MainClass = "net.minecraft.client.main.Main",
            JarId = GamePins.MinecraftVersion,
            Libraries = [],
        },
        JavaPath = System.IO.Path.Combine(layout.Runtime, "java-runtime-delta", "bin", "java"),
        Session = new LaunchSession("Steve", "token-1", "uuid-1"),
        MaxRamMb = 4096,
        Emergency = emergency,
        PrefetchedMetaBase64 = meta,
    };

    [Fact]
    public void The_game_trusts_our_auth_server_and_joins_the_server()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(dir.Path);

        using var process = LaunchArgs.Build(Request(layout, emergency: false, meta: "bWV0YQ=="), LauncherLog.None);
        var args = process.StartInfo.Arguments;

        Assert.Contains($"-javaagent:{layout.AuthlibJar}=https://auth.launcher.example/authlib-injector", args);
        // The prefetched value is passed through unchanged.
        Assert.Contains("-Dauthlibinjector.yggdrasil.prefetched=bWV0YQ==", args);
        Assert.Contains("-Xmx4096m", args);
        Assert.Contains("net.minecraft.client.main.Main", args);
        Assert.Contains("--quickPlayMultiplayer play.game-server.example:25565", args);
        Assert.Contains("--accessToken token-1", args);
        Assert.Equal("local", process.StartInfo.Environment[LaunchArgs.RealmsEnvironmentName]);
        Assert.Equal(layout.Instance, process.StartInfo.WorkingDirectory);
    }

    [Fact]
    public void Java_from_outside_the_root_is_refused_and_an_emergency_goes_without_the_agent()
    {
        using var dir = new TempDir();
        var layout = new GameLayout(dir.Path);

        // A Java path outside the layout root throws ArgumentException before any process is
        // built.
        Assert.Throws<ArgumentException>(() =>
            LaunchArgs.Build(Request(layout, false, null) with { JavaPath = "/usr/bin/java" }, LauncherLog.None));

        // An emergency launch carries neither the agent nor the prefetched metadata.
        using var emergency = LaunchArgs.Build(Request(layout, emergency: true, meta: null), LauncherLog.None);
        Assert.DoesNotContain("authlibinjector", emergency.StartInfo.Arguments);
        Assert.DoesNotContain("-javaagent", emergency.StartInfo.Arguments);
    }
}

public class SyncPlannerTests
{
    [Fact]
    public void New_files_and_missing_tools_are_downloaded_and_kept_ones_are_not()
    {
        // 64 hex characters, the length of a SHA-256 digest. The disk entry below uses the same
        // value, so the two compare equal.
        var sha = new string('a', 64);
        var manifest = new Manifest("20260101-0000-gabcdef0", "1.21.1", "21.1.242",
            [new ManifestFile("mods/a.jar", sha, 10, PackFileMode.Pack), new ManifestFile("config/b.toml", sha, 10, PackFileMode.Pack)],
            [new ManifestTool("neoforge-installer", "21.1.242", sha, 10)],
            []);
        var disk = new Dictionary<string, DiskEntry>(StringComparer.OrdinalIgnoreCase)
        {
            ["config/b.toml"] = new DiskEntry(10, sha),
        };

        // The tool map is empty, so the installer counts as missing and must be downloaded.
        var plan = SyncPlanner.Plan(manifest, null, disk, new Dictionary<string, DiskEntry>());

        var a = plan.Files.Single(f => f.File.Path == "mods/a.jar");
        Assert.Equal(SyncReason.New, a.Reason);
        Assert.True(a.Download);
        // Same size and hash on disk as in the manifest, so the file is kept.
        Assert.False(plan.Files.Single(f => f.File.Path == "config/b.toml").Download);
        Assert.True(plan.Tools.Single().Download);
    }
}
