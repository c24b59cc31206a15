/*
 * Fetches a content-addressed object into a ".part" file next to its destination, checks its size
 * and SHA-256, then renames it into place. DownloadAsync loops: it looks at the part file on disk,
 * runs one HTTP exchange through AttemptAsync, and turns the returned kind into a retry, a pause
 * or an exception. AttemptAsync can resume from the bytes already in the part file. PlaceCopyAsync
 * verifies and moves a local copy the same way. Every wait goes through the injected delay
 * function and every rename through the injected mover.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Melrotec.Core.Log;

namespace Melrotec.Core.Sync;

public sealed class Downloader
{
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultHeaderTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Waits after a transient failure or a hash mismatch, picked by the shared transient counter:
    /// 1 s, 4 s, then 9 s; a fourth such failure throws instead of waiting.
    /// </summary>
    private static readonly TimeSpan[] Retry =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(9)];
    private const int RenameAttempts = 6;            // tries in all, 200 · 2^n ms apart
    private readonly StoreClient _store;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IFileMover _mover;
    private readonly LauncherLog _log;
    private readonly TimeSpan _headerTimeout;

    public Downloader(StoreClient store, Func<TimeSpan, CancellationToken, Task>? delay = null,
        IFileMover? mover = null, LauncherLog? log = null, TimeSpan? headerTimeout = null)
    {
        _headerTimeout = headerTimeout ?? DefaultHeaderTimeout;
        _store = store;
        // A caller can pass a delay that returns at once, so retry paths run without real waiting.
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        _mover = mover ?? FileMover.Instance;
        _log = log ?? LauncherLog.None;
    }

    public async Task DownloadAsync(string sha256, long size, string finalPath, string token,
        CancellationToken ct = default)
    {
        // Resume state lives only on disk, so a later call with the same finalPath continues from
        // the bytes an earlier run left behind.
        var part = finalPath + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        var transient = 0;
        var limited = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Read again on every pass because AttemptAsync may have appended to, recreated or
            // deleted the part file.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > size)
            {
                // More bytes than the manifest announced — restart rather than trust them.
                TryDelete(part);
                have = 0;
            }
            // The File.Exists check matters when size is 0: with no part file, have is 0 and
            // equals size, but there is nothing to hash yet, so an attempt is made.
            if (have == size && File.Exists(part))
            {
                if (await HashMatchesAsync(part, sha256, size, ct).ConfigureAwait(false))
                {
                    await MoveWithRetryAsync(part, finalPath, size, ct).ConfigureAwait(false);
                    return;
                }
                // Full size but wrong contents: the one Range-misreport case with a known value.
                TryDelete(part);
                have = 0;
            }
            var attempt = await AttemptAsync(sha256, size, part, have, token, ct).ConfigureAwait(false);
            switch (attempt.Kind)
            {
                case Kind.Done:
                    if (await HashMatchesAsync(part, sha256, size, ct).ConfigureAwait(false))
                    {
                        await MoveWithRetryAsync(part, finalPath, size, ct).ConfigureAwait(false);
                        return;
                    }
                    TryDelete(part);
                    _log.Warn($"склад: объект {Short(sha256)} — сумма не сошлась");
                    // A hash mismatch uses up the same counter as network failures, so mixed
                    // failures share one budget of three waits.
                    if (transient >= Retry.Length)
                        throw new StoreContractException(
                            $"сумма объекта {Short(sha256)} не сошлась после повторов");
                    await _delay(Retry[transient++], ct).ConfigureAwait(false);
                    break;
                case Kind.Transient:
                case Kind.ServerDown:
                    _log.Warn($"склад: объект {Short(sha256)} — {attempt.Why}");
                    if (transient >= Retry.Length)
                        throw new StoreDownException($"склад недоступен: {attempt.Why}");
                    await _delay(Retry[transient++], ct).ConfigureAwait(false);
                    break;
                case Kind.Limited:
                    // Limits are paused on and counted apart from transient failures.
                    if (limited >= 3)
                        throw new StoreDownException("склад: 429 после трёх пауз");
                    // The server's Retry-After wins; otherwise BackoffFor gets 0, 1 or 2. A fourth
                    // 429 throws before any wait.
                    await _delay(attempt.RetryAfter ?? StoreClient.BackoffFor(limited), ct)
                        .ConfigureAwait(false);
                    limited++;
                    break;
                // The part file is kept, so a later call with a fresh token can resume from it.
                case Kind.Unauthorized:
                    throw new StoreUnauthorizedException("дверь склада: 401");
                case Kind.Contract:
                default:
                    // The part file is deleted so that the next download starts from zero.
                    TryDelete(part);
                    throw new StoreContractException($"склад нарушил контракт: {attempt.Why}");
            }
        }
    }

    /// <summary>
    /// Why is only used in log and exception text; RetryAfter is set only for a 429.
    /// </summary>
    private readonly record struct Attempt(Kind Kind, string Why = "", TimeSpan? RetryAfter = null);
    private enum Kind { Done, Transient, ServerDown, Limited, Unauthorized, Contract }

    private async Task<Attempt> AttemptAsync(string sha256, long size, string part, long have,
        string token, CancellationToken ct)
    {
        // The current length goes to ObjectRequest; a 206 reply is later accepted only if its
        // Content-Range starts at exactly that offset.
        using var req = _store.ObjectRequest(sha256, token, have);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_headerTimeout);
        HttpResponseMessage resp;
        try
        {
            resp = await _store.SendAsync(req, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                  or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The filter applies to the whole pattern: if the caller's token is cancelled, the
            // exception propagates. A header timeout from the linked source has ct uncancelled, so
            // it lands here as a transient failure.
            return new Attempt(Kind.Transient, $"сеть {e.GetType().Name}");
        }
        // Without this the header timeout would still be armed and would cut off a long body.
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);   // headers are in; the body is capped per read
        using (resp)
        {
            switch ((int)resp.StatusCode)
            {
                case 200 or 206:
                    break;
                case 401:
                    return new Attempt(Kind.Unauthorized);
                case 429:
                    return new Attempt(Kind.Limited, "429", StoreClient.RetryAfterOf(resp));
                default:
                    // Example: a 503 becomes ServerDown and is retried like a transient failure,
                    // while a 404 becomes Contract and ends the download.
                    return new Attempt(
                        (int)resp.StatusCode >= 500 ? Kind.ServerDown : Kind.Contract,
                        $"ответ {(int)resp.StatusCode}");
            }
            // A content-encoded body would not match the manifest's byte count or hash.
            if (StoreClient.IsEncoded(resp))
                return new Attempt(Kind.Contract, "Content-Encoding");
            var resume = false;
            if (resp.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = resp.Content.Headers.ContentRange;
                // Example: with have 1000 and a range starting at 0, the server did not resume
                // where asked. The part file is dropped, so the next pass requests the object from
                // byte 0.
                if (have == 0 || range is not { From: { } f } || f != have)
                {
                    TryDelete(part);
                    return new Attempt(Kind.Transient, "206 не с того места");
                }
                resume = true;
            }
            // A 200 carries the whole object, so FileMode.Create overwrites any earlier bytes even
            // when have is above zero.
            var offset = resume ? have : 0;
            var overflow = false;
            try
            {
                await using (var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var file = new FileStream(part, resume ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[128 * 1024];
                    using var chunkCap = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    while (true)
                    {
                        // Re-armed before each read, so only a single read stalling past 30 s
                        // cancels. That cancellation surfaces as a transient failure, while writes
                        // obey only ct.
                        chunkCap.CancelAfter(ReadTimeout);
                        var read = await body.ReadAsync(buffer, chunkCap.Token).ConfigureAwait(false);
                        if (read == 0) break;
                        // Example: with size 100, offset 90 and a 20-byte read, the chunk is not
                        // written and the part file stays at 90 bytes.
                        if (offset + read > size) { overflow = true; break; }  // never past the announced size
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        offset += read;
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException
                                      or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Bytes already written stay in the part file, so the next pass resumes after
                // them.
                return new Attempt(Kind.Transient, $"обрыв {e.GetType().Name}");
            }
            if (overflow) return new Attempt(Kind.Contract, "байт больше размера из манифеста");
            // A short body is transient; the next pass asks for the rest from the new length.
            return offset < size
                ? new Attempt(Kind.Transient, "ответ короче размера")
                : new Attempt(Kind.Done);
        }
    }

    public async Task PlaceCopyAsync(string source, string sha256, long size, string finalPath,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        var part = finalPath + ".part";
        // Overwriting replaces any part file left over from an interrupted download of the same
        // object.
        File.Copy(source, part, overwrite: true);
        if (!await HashMatchesAsync(part, sha256, size, ct).ConfigureAwait(false))
        {
            TryDelete(part);
            throw new StoreContractException($"копия объекта {Short(sha256)} не сошлась");
        }
        await MoveWithRetryAsync(part, finalPath, size, ct).ConfigureAwait(false);
    }

    public async Task MoveWithRetryAsync(string part, string finalPath, long size, CancellationToken ct)
    {
        // Attempts 0 through 5 wait 200, 400, 800, 1600 and 3200 ms between tries; a failure on
        // attempt 5 throws with the last error as its inner exception.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                _mover.Move(part, finalPath);
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (attempt >= RenameAttempts - 1)
                    throw new IOException(
                        $"Антивирус держит файл {Path.GetFileName(finalPath)} — попробуй ещё раз через минуту",
                        e);
                await _delay(TimeSpan.FromMilliseconds(200 * (1 << attempt)), ct).ConfigureAwait(false);
            }
        }
        // The bytes we moved were already hash-checked; this catches a swap after the move.
        if (new FileInfo(finalPath).Length != size)
            throw new IOException($"Файл {Path.GetFileName(finalPath)} изменился после переименования");
    }

    public static async Task<bool> HashMatchesAsync(string path, string sha256, long size, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // A missing file or a wrong length returns false without reading the contents.
        if (!info.Exists || info.Length != size) return false;
        var actual = await Sha256OfAsync(path, ct).ConfigureAwait(false);
        // The comparison is ordinal against lowercase hex, so an expected hash written in
        // uppercase never matches.
        return string.Equals(actual, sha256, StringComparison.Ordinal);
    }

    public static async Task<string> Sha256OfAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);   // constant memory, 1 MiB buffer
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Keeps log and exception messages to the first eight characters of the hash.
    /// </summary>
    private static string Short(string sha) => sha.Length > 8 ? sha[..8] : sha;

    private static void TryDelete(string path)
    {
        // Errors are swallowed so that cleanup never hides the outcome being reported; a leftover
        // file is judged again on the next pass by its length and hash.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }
}

/// <summary>
/// Thrown on a 401 from the store.
/// </summary>
public sealed class StoreUnauthorizedException(string message) : Exception(message);
/// <summary>
/// Thrown once the transient budget or the 429 budget is spent.
/// </summary>
public sealed class StoreDownException(string message) : Exception(message);
/// <summary>
/// Thrown for protocol violations, overflowing bodies and hashes that still fail after retries.
/// </summary>
public sealed class StoreContractException(string message) : Exception(message);
