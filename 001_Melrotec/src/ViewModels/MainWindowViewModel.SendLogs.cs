using System.Globalization;
using Melrotec.Core;
using Melrotec.Core.Logs;
using Melrotec.Core.Sync;

namespace Melrotec.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>One upload client for the process, built on the first send.</summary>
    private static readonly Lazy<HttpClient> LogsHttp = new(LogUploadClient.CreateHttpClient);

    /// <summary>
    /// Opens the send-logs overlay: the files the bundle would take, sent only after consent with
    /// the current session's token; every outcome, cancel included, lands in the report.
    /// </summary>
    private void OpenSendLogs()
    {
        if (_services.Layout?.Root is not { } root)
            return;

        var now = DateTimeOffset.Now;
        var files = LogBundle.Preview(root, now);
        SendLogs = new SendLogsViewModel(files,
            ct => LogSender.SendAsync(BundleInput(root, files, now),
                new LogUploadClient(LogsHttp.Value, _boot.Log),
                SyncService.RefreshVia(_sessions), _boot.Report, _boot.Log, ct: ct),
            CloseSendLogs,
            onCancel: () => LogSender.Report(_boot.Report, _boot.Log,
                new LogSendResult(LogsResult.Cancelled, null, string.Empty)),
            log: _boot.Log.Warn);
        IsSendLogsOpen = true;
    }

    /// <summary>What the bundle is built from: only the files shown for consent go in.</summary>
    private LogBundleInput BundleInput(string root, IReadOnlyList<string> files, DateTimeOffset now)
    {
        var ram = Ram();
        var memory = MemoryNow(ram);
        return new LogBundleInput(root, _session?.AccessToken ?? string.Empty, LauncherInfo.Version,
            ram is null ? null : memory.RamGb, memory.MaxRamMb.ToString(CultureInfo.InvariantCulture), now, files);
    }

    private void CloseSendLogs()
    {
        IsSendLogsOpen = false;
        SendLogs = null;
    }
}
