// Stands in for the CmlLib.Core library, which no package registry here serves.
using System.Security.Cryptography;
using CmlLib.Core.Installers;
using CmlLib.Core.Version;

namespace CmlLib.Core.FileExtractors;

/// <summary>One part of an install: makes some of a version's files present.</summary>
public interface IFileExtractor
{
    ValueTask ExtractAsync(IVersion version, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
        IProgress<ByteProgress>? byteProgress, CancellationToken ct);
}

/// <summary>
/// Downloads the client jar and the library artifacts that are missing or whose sha1 differs.
/// A file listed without a url is never downloaded: it is used as it lies on disk.
/// </summary>
public sealed class GameFileExtractor(MinecraftPath path, HttpClient http) : IFileExtractor
{
    public async ValueTask ExtractAsync(IVersion version,
        IProgress<InstallerProgressChangedEventArgs>? fileProgress, IProgress<ByteProgress>? byteProgress,
        CancellationToken ct)
    {
        var files = new List<(string Path, MFileMetadata File)>();
        if (version.Client is { } client && version.JarId is { } jarId)
        {
            files.Add((path.GetVersionJar(jarId), client));
        }

        foreach (var lib in version.Libraries)
        {
            if (lib.Artifact is { } artifact)
            {
                files.Add((Path.Combine(path.Library, lib.Path), artifact));
            }
        }

        files = files.DistinctBy(f => Path.GetFullPath(f.Path)).ToList();
        var todo = new List<(string Path, MFileMetadata File)>();
        foreach (var f in files)
        {
            if (!string.IsNullOrEmpty(f.File.Url) && !await IsCurrentAsync(f.Path, f.File.Sha1, ct).ConfigureAwait(false))
            {
                todo.Add(f);
            }
        }

        var done = files.Count - todo.Count;
        fileProgress?.Report(new InstallerProgressChangedEventArgs(files.Count, done));
        var totalBytes = todo.Sum(f => f.File.Size);
        long bytes = 0;
        foreach (var f in todo)
        {
            bytes = await DownloadAsync(f.Path, f.File, bytes, totalBytes, byteProgress, ct).ConfigureAwait(false);
            fileProgress?.Report(new InstallerProgressChangedEventArgs(files.Count, ++done));
        }
    }

    private static async Task<bool> IsCurrentAsync(string file, string? sha1, CancellationToken ct)
    {
        if (!File.Exists(file))
        {
            return false;
        }

        if (string.IsNullOrEmpty(sha1))
        {
            return true;
        }

        await using var stream = File.OpenRead(file);
        var hash = Convert.ToHexStringLower(await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false));
        return hash.Equals(sha1, StringComparison.OrdinalIgnoreCase);
    }

    // Returns the byte count done after this file.
    private async Task<long> DownloadAsync(string target, MFileMetadata file, long bytes, long totalBytes,
        IProgress<ByteProgress>? byteProgress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";
        string hash;
        using (var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                   .ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dest = File.Create(part);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            var buffer = new byte[81920];
            int n;
            while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dest.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                sha.AppendData(buffer, 0, n);
                bytes += n;
                byteProgress?.Report(new ByteProgress(totalBytes, bytes));
            }

            hash = Convert.ToHexStringLower(sha.GetHashAndReset());
        }

        if (!string.IsNullOrEmpty(file.Sha1) && !hash.Equals(file.Sha1, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException($"sha1 mismatch for {file.Url}: expected {file.Sha1}, got {hash}");
        }

        File.Move(part, target, overwrite: true);
        return bytes;
    }
}

/// <summary>
/// Makes the Java runtime a version names available at Runtime/&lt;component&gt;/ by linking the
/// Java installed on this machine (JAVA_HOME, else the java found on PATH).
/// </summary>
public sealed class JavaFileExtractor(MinecraftPath path) : IFileExtractor
{
    private const string DefaultComponent = "java-runtime-delta";

    private static string JavaBinary => OperatingSystem.IsWindows() ? "javaw.exe" : "java";

    /// <summary>
    /// Unlike CmlLib, which downloads the runtime Mojang lists for the component, this stub only
    /// links a Java already installed and throws when none is found.
    /// </summary>
    public ValueTask ExtractAsync(IVersion version, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
        IProgress<ByteProgress>? byteProgress, CancellationToken ct)
    {
        fileProgress?.Report(new InstallerProgressChangedEventArgs(1, 0));
        var home = Path.Combine(path.Runtime, version.JavaComponent ?? DefaultComponent);
        if (!IsJavaHome(home))
        {
            var installed = FindInstalledJavaHome() ?? throw new InvalidOperationException(
                "No Java installed on this machine to provide runtime " + home);
            Directory.CreateDirectory(path.Runtime);
            var entry = new DirectoryInfo(home);
            if (entry.LinkTarget is not null)
            {
                // A stale or broken link: only the link goes, never what it points to. On Unix a
                // link is removed like a file even when it points at a folder.
                if (OperatingSystem.IsWindows())
                {
                    Directory.Delete(home);
                }
                else
                {
                    File.Delete(home);
                }
            }
            else if (entry.Exists)
            {
                entry.Delete(recursive: true);
            }

            Directory.CreateSymbolicLink(home, installed);
        }

        fileProgress?.Report(new InstallerProgressChangedEventArgs(1, 1));
        return ValueTask.CompletedTask;
    }

    internal static string GetJavaPath(MinecraftPath path, IVersion version) =>
        Path.Combine(path.Runtime, version.JavaComponent ?? DefaultComponent, "bin", JavaBinary);

    private static bool IsJavaHome(string home) =>
        File.Exists(Path.Combine(home, "release")) && File.Exists(Path.Combine(home, "bin", JavaBinary));

    private static string? FindInstalledJavaHome()
    {
        var candidates = new List<string>();
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
        {
            candidates.Add(Path.GetFullPath(javaHome));
        }

        var exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var java = Path.Combine(dir, exe);
            if (!File.Exists(java))
            {
                continue;
            }

            // /usr/bin/java -> /etc/alternatives/java -> <home>/bin/java
            var real = new FileInfo(java).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? java;
            if (Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(real))) is { } home)
            {
                candidates.Add(home);
            }
        }

        return candidates.FirstOrDefault(IsJavaHome);
    }
}
