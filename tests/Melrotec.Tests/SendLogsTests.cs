/*
 * Tests uploading a log bundle through LogSender and the SendLogsViewModel dialog. The constructor
 * creates a temp root whose logs folder holds a launcher log named for a fixed clock day, plus
 * last-run.txt. Receiver stands in for the log server: it unzips each request body, records the
 * bearer header, content type and entry names, and answers through a function the test supplies.
 * Client points LogUploadClient at that handler over loopback, and Input builds the bundle input
 * from the root, a token and the fixed clock. The cases cover a full send, refusals and their
 * results, Retry-After, the single 401 retry, and refusing to send a log that contains the token.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using Melrotec.Core.Errors;
using Melrotec.Core.Log;
using Melrotec.Core.Logs;
using Melrotec.ViewModels;

namespace Melrotec.Tests;

public sealed class SendLogsTests : IDisposable
{
    /// <summary>
    /// Token and Fresh differ, so the Receiver can tell the first attempt from the retry with a
    /// refreshed token by the Authorization header.
    /// </summary>
    private const string Token = "tok-current-123";
    private const string Fresh = "tok-fresh-456";

    private readonly string _root = Directory.CreateTempSubdirectory("melrotec-sendlogs-").FullName;
    /// <summary>
    /// A fixed clock keeps the launcher log name, and the bundle's choice of that file, the same on
    /// every run.
    /// </summary>
    private readonly DateTimeOffset _now = new(2026, 3, 14, 12, 0, 0, TimeSpan.Zero);

    public SendLogsTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "logs"));
        File.WriteAllText(Path.Combine(_root, "logs", LauncherLogName), "INFO старт лаунчера\n");
        File.WriteAllText(Path.Combine(_root, "logs", "last-run.txt"), "SESSION=OK\n");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The invariant culture keeps the yyyyMMdd name independent of the machine's calendar
    /// settings.
    /// </summary>
    private string LauncherLogName => "launcher-" + _now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";

    [Fact]
    public async Task Send_UploadsConsentedBundle_ShowsCopiesAndReportsCode()
    {
        var receiver = new Receiver(_ => Reply(HttpStatusCode.Created, """{"schema":1,"code":"JN-AB2C"}"""));
        var report = RunReport.Detached();
        // Preview lists what the bundle will contain. The same list is shown in the dialog and
        // passed to Input as the consented files.
        var files = LogBundle.Preview(_root, _now);
        string? copied = null;
        var dialog = new SendLogsViewModel(files, ct => LogSender.SendAsync(Input(Token, files), Client(receiver), null, report, ct: ct), () => { })
        {
            // CopyText is replaced so the copied code is captured instead of going to a real
            // clipboard.
            CopyText = text => { copied = text; return Task.CompletedTask; },
        };

        await dialog.SendCommand.ExecuteAsync(null);

        // Preview names the two log files and then a generated bundle.txt. The uploaded zip must
        // hold exactly those entries in that order.
        Assert.Equal([LauncherLogName, "last-run.txt", "bundle.txt"], files);
        Assert.True(dialog.IsDone);
        Assert.Equal("JN-AB2C", dialog.Code);
        Assert.True(dialog.Copied);
        Assert.Equal("JN-AB2C", copied);
        var sent = Assert.Single(receiver.Requests);
        Assert.Equal("Bearer " + Token, sent.Auth);
        Assert.Equal("application/zip", sent.ContentType);
        Assert.Equal(files, sent.Entries);
        Assert.Equal("OK", report.Get("LOGS_RESULT"));
        Assert.Equal("JN-AB2C", report.Get("LOGS_CODE"));
    }

    /// <summary>
    /// Status 0 stands for no answer: the Receiver throws HttpRequestException instead of replying.
    /// </summary>
    public static TheoryData<HttpStatusCode, string?, LogsResult> Refusals => new()
    {
        { 0, null, LogsResult.Down },                                  // сервер не отвечает
        { HttpStatusCode.ServiceUnavailable, null, LogsResult.Down },
        { HttpStatusCode.TooManyRequests, null, LogsResult.RateLimited },
        { HttpStatusCode.RequestEntityTooLarge, null, LogsResult.TooBig },
        { HttpStatusCode.Created, """{"schema":1,"code":"JN-0000"}""", LogsResult.Refused }, // код не той формы
        { HttpStatusCode.BadRequest, null, LogsResult.Refused },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Send_ServerRefusal_GivesItsResultAndTextWithoutCode(HttpStatusCode status, string? body, LogsResult expected)
    {
        var receiver = new Receiver(_ => status == 0 ? throw new HttpRequestException("connection refused") : Reply(status, body));
        var report = RunReport.Detached();
        // LOGS_CODE is set in advance to check that a refusal clears a code left from an earlier
        // send.
        report.Set("LOGS_CODE", "JN-PR3V");

        var result = await LogSender.SendAsync(Input(Token), Client(receiver), null, report);

        Assert.Equal(expected, result.Result);
        Assert.Null(result.Code);
        // ReportValue is what the sender writes to LOGS_RESULT for each result.
        Assert.Equal(result.ReportValue, report.Get("LOGS_RESULT"));
        Assert.Null(report.Get("LOGS_CODE"));
        if (expected == LogsResult.Down)
            Assert.Equal("Сервер логов недоступен — попробуй позже", result.Text);
        if (expected == LogsResult.RateLimited)
            Assert.Equal(LauncherErrors.LogsRateLimitedText(null), result.Text);
    }

    [Fact]
    public async Task Send_RateLimitedWithRetryAfter_SaysHowLongToWait()
    {
        var receiver = new Receiver(_ =>
        {
            var reply = Reply(HttpStatusCode.TooManyRequests, null);
            // A Retry-After of 120 seconds should reach the text as LogsRateLimitedText(120).
            reply.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
            return reply;
        });

        var result = await LogSender.SendAsync(Input(Token), Client(receiver), null);

        Assert.Equal(LauncherErrors.LogsRateLimitedText(120), result.Text);
    }

    /// <summary>401: one retry with a fresh sign-in; no fresh one, the same one, or a second 401 stop it.</summary>
    [Theory]
    [InlineData(Token, Fresh, HttpStatusCode.Created, LogsResult.Ok, 2)]
    [InlineData(Token, null, HttpStatusCode.Created, LogsResult.Relogin, 1)]
    [InlineData(Token, Token, HttpStatusCode.Created, LogsResult.Refused, 1)]
    [InlineData(Token, Fresh, HttpStatusCode.Unauthorized, LogsResult.Relogin, 2)]
    [InlineData("", Fresh, HttpStatusCode.Created, LogsResult.Relogin, 0)]
    public async Task Send_Unauthorized_RetriesOnceWithFreshToken(
        string token, string? refreshed, HttpStatusCode retryStatus, LogsResult expected, int requests)
    {
        // The Receiver answers 401 to Token and retryStatus to anything else. Fresh with Created
        // gives Ok after 2 requests. No refresh gives Relogin after 1. The same token gives
        // Refused after 1. A second 401 gives Relogin after 2. An empty token gives Relogin with
        // no request sent.
        var receiver = new Receiver(r => r.Auth == "Bearer " + Token
            ? Reply(HttpStatusCode.Unauthorized, null)
            : Reply(retryStatus, """{"schema":1,"code":"JN-XY3Z"}"""));

        // The refresh callback ignores its argument and returns the case's refreshed token.
        var result = await LogSender.SendAsync(Input(token), Client(receiver), _ => Task.FromResult(refreshed));

        Assert.Equal(expected, result.Result);
        Assert.Equal(requests, receiver.Requests.Count);
        if (requests == 2)
            Assert.Equal("Bearer " + Fresh, receiver.Requests[1].Auth);
    }

    [Fact]
    public async Task Send_LauncherLogHoldingTheToken_SendsNothing()
    {
        // Once the current token appears in the launcher log, the sender returns Unsafe, records
        // UNSAFE and sends no request.
        File.AppendAllText(Path.Combine(_root, "logs", LauncherLogName), "вход " + Token + "\n");
        var receiver = new Receiver(_ => Reply(HttpStatusCode.Created, """{"schema":1,"code":"JN-AB2C"}"""));
        var report = RunReport.Detached();

        var result = await LogSender.SendAsync(Input(Token), Client(receiver), null, report);

        Assert.Equal(LogsResult.Unsafe, result.Result);
        Assert.Empty(receiver.Requests);
        Assert.Equal("UNSAFE", report.Get("LOGS_RESULT"));
    }

    /// <summary>
    /// With consented left null, the input names no consented file list.
    /// </summary>
    private LogBundleInput Input(string token, IReadOnlyList<string>? consented = null) =>
        new(_root, token, "1.0.0", 16, "8192", _now, consented);

    /// <summary>
    /// The client sends through the Receiver handler, so no real connection to port 8443 is made.
    /// </summary>
    private static LogUploadClient Client(Receiver receiver) => LogUploadClient.ForLoopback(new HttpClient(receiver), 8443);

    /// <summary>
    /// A null body becomes empty JSON content.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string? body) => new(status)
    {
        Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json"),
    };

    private sealed record Sent(string? Auth, string? ContentType, List<string> Entries);

    /// <summary>The log receiver: records each upload (bearer, type, zip entry names) and answers.</summary>
    private sealed class Receiver(Func<Sent, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Sent> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The whole body is read as a zip, so any body that is not a zip would throw here.
            var zip = await request.Content!.ReadAsByteArrayAsync(ct);
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            // Authorization.ToString gives "Bearer " followed by the token, which the tests
            // compare with.
            var sent = new Sent(request.Headers.Authorization?.ToString(), request.Content.Headers.ContentType?.MediaType,
                archive.Entries.Select(e => e.FullName).ToList());
            Requests.Add(sent);
            return answer(sent);
        }
    }
}
