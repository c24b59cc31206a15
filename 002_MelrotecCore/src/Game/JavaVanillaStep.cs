/*
 * Installs a game version's files and its Java runtime through CmlLib under the layout's Minecraft
 * path, with every download going through one shared HttpClient whose handler chain starts at
 * Meter. A version looked up with GetVersionAsync is passed to InstallJavaAsync or InstallAsync,
 * and each wraps its install call in RetryAsync. Progress from either install is turned into
 * InstallProgress events. ResolveJava then accepts only a Java binary that sits inside the
 * layout's runtime folder. Dispose releases the shared client, so neither the Launcher nor later
 * installs can download afterwards.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using CmlLib.Core;
using CmlLib.Core.FileExtractors;
using CmlLib.Core.Installers;
using CmlLib.Core.Version;
using Melrotec.Core.Log;
using CmlByteProgress = CmlLib.Core.ByteProgress;

namespace Melrotec.Core.Game;

/// <summary>
/// File-count reports set both byte fields to -1 and byte reports set both file fields to -1, so a
/// consumer must check which half of a given value is filled.
/// </summary>
public readonly record struct InstallProgress(long BytesDone, long BytesTotal, int FilesDone,
    int FilesTotal);

public sealed class JavaVanillaStep : IDisposable
{
    private readonly GameLayout _layout;
    private readonly LauncherLog _log;
    private readonly HttpClient _http;

    public JavaVanillaStep(GameLayout layout, LauncherLog log,
        HttpMessageHandler? innerHandler = null)
    {
        _layout = layout;
        _log = log;
        // The handler's 15-second limit covers only opening a connection, while the client's
        // 15-minute Timeout bounds each whole request.
        innerHandler ??= new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        Meter = new DownloadMeter(innerHandler);
        _http = new HttpClient(Meter) { Timeout = TimeSpan.FromMinutes(15) };
        // The Launcher uses the same HttpClient, so its downloads also pass through Meter.
        Launcher = new MinecraftLauncher(MinecraftLauncherParameters.CreateDefault(
            layout.MinecraftPath, _http));
    }

    public DownloadMeter Meter { get; }
    public MinecraftLauncher Launcher { get; }

    public event EventHandler<InstallProgress>? Progress;

    public async Task<IVersion> GetVersionAsync(string versionId, CancellationToken ct = default) =>
        await Launcher.GetVersionAsync(versionId, ct);

    public async Task InstallJavaAsync(IVersion version, CancellationToken ct = default)
    {
        // A fresh parameter set is built so that pruning its extractor list leaves the Launcher's
        // own list untouched.
        var p = MinecraftLauncherParameters.CreateDefault(_layout.MinecraftPath, _http);
        var extractors = p.FileExtractors ?? throw new InvalidOperationException(
            "CmlLib без списка экстракторов");
        // ToList takes a snapshot first, because removing items from a list while enumerating that
        // same list would throw.
        foreach (var x in extractors.Where(x => x is not JavaFileExtractor).ToList())
        {
            extractors.Remove(x);
        }

        var javaOnly = new MinecraftLauncher(p);
        _log.Info("ставлю Java Mojang для " + version.Id);
        await RetryAsync(() => javaOnly.InstallAsync(version, FileProgress(), ByteProgress(), ct).AsTask(),
            ct);
    }

    public async Task InstallAsync(IVersion version, CancellationToken ct = default)
    {
        _log.Info("ставлю файлы игры " + version.Id);
        await RetryAsync(() => Launcher.InstallAsync(version, FileProgress(), ByteProgress(), ct).AsTask(),
            ct);
    }

    public const int MaxAttempts = 3;

    public int Retries { get; private set; }
    public string? LastRetryError { get; private set; }

    /// <summary>
    /// Calls pass at most MaxAttempts times. For example, if the first two calls fail, Retries
    /// rises by 2 with a delay after each failure, and a third failure records LastRetryError and
    /// is rethrown. Retries is never reset, so it counts retries across every call on this
    /// instance.
    /// </summary>
    public async Task RetryAsync(Func<Task> pass, CancellationToken ct = default,
        TimeSpan? delay = null)
    {
        delay ??= TimeSpan.FromSeconds(3);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await pass();
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once, without retrying and without recording
                // LastRetryError.
                throw;
            }
            catch (Exception) when (attempt < MaxAttempts && !ct.IsCancellationRequested)
            {
                Retries++;
                // If ct is cancelled during this wait, Task.Delay throws out of the catch block,
                // and that error is not recorded.
                await Task.Delay(delay.Value, ct);
            }
            catch (Exception ex)
            {
                LastRetryError = ex.GetType().Name + ": " + ex.Message;
                throw;
            }
        }
    }

    public async Task InstallVersionAsync(string versionId, CancellationToken ct = default)
    {
        var version = await GetVersionAsync(versionId, ct);
        await InstallAsync(version, ct);
    }

    public string ResolveJava(IVersion version)
    {
        // The path is rejected if it is empty, lies outside _layout.Runtime, or points to no
        // existing file.
        var java = Launcher.GetJavaPath(version);
        if (string.IsNullOrEmpty(java) || !IsInsideDir(_layout.Runtime, java) ||
            !File.Exists(java))
        {
            throw new GameInstallException("Своя Java не встала в папку игры — переустанови игру из лаунчера.");
        }

        return java;
    }

    public static bool IsInsideDir(string dir, string path)
    {
        // The trailing separator keeps a sibling folder such as "rt2" from matching the prefix
        // "rt".
        var d = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(d,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Goes two folders up from the binary, for example from bin/java to the Java home, and parses
    /// JAVA_VERSION in its release file. A value of "21.0.1" gives 21. A missing file, a missing
    /// key or an unparsable value gives 0. Only IOException is caught.
    /// </summary>
    public static int ReadJavaMajor(string javaBinary)
    {
        try
        {
            var home = Path.GetDirectoryName(Path.GetDirectoryName(javaBinary));
            if (home is null)
            {
                return 0;
            }

            var release = Path.Combine(home, "release");
            if (!File.Exists(release))
            {
                return 0;
            }

            foreach (var line in File.ReadLines(release))
            {
                if (line.StartsWith("JAVA_VERSION=", StringComparison.Ordinal))
                {
                    return int.TryParse(line["JAVA_VERSION=".Length..].Trim('"').
                        Split('.', '_', '+', '-')[0], out var m) ? m : 0;
                }
            }
        }
        catch (IOException)
        {
        }

        return 0;
    }

    private IProgress<InstallerProgressChangedEventArgs> FileProgress() =>
        new SyncProgress<InstallerProgressChangedEventArgs>(e =>
            Progress?.Invoke(this, new InstallProgress(-1, -1, e.ProgressedTasks, e.TotalTasks)));

    private IProgress<CmlByteProgress> ByteProgress() =>
        new SyncProgress<CmlByteProgress>(b =>
            Progress?.Invoke(this, new InstallProgress(b.ProgressedBytes, b.TotalBytes, -1, -1)));

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this reporter runs the action directly on the thread that reports,
    /// so Progress handlers run on CmlLib's threads.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> action) : IProgress<T>
    {
        public void Report(T value) => action(value);
    }
}
