/*
 * Runs the send-logs dialog as a one-way sequence of phases: consent, then sending, then either
 * done with a parcel code or failed with a message. The injected send delegate does all packing
 * and networking, and the model only reads the result it returns. Apart from cancellation, any
 * exception from sending is turned into a failed result, so the window always reaches a final
 * phase. Callers learn the outcome through the optional result and cancel callbacks, while closing
 * itself is left to the close delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Logs;

namespace Melrotec.ViewModels;

/// <summary>
/// Окно «Отправить логи»: согласие → посылка → код или отказ. Сеть и упаковка — снаружи
/// (<c>send</c>): модель не знает HTTP и не читает файлы, она только ведёт фазы. Сбой посылки
/// приходит отказом в тексте, а не исключением наружу.
/// </summary>
public sealed partial class SendLogsViewModel : ObservableObject
{
    public const string TextTitle = "Отправить логи";

    public const string TextConsent =
        "Отправлю Грише: журнал лаунчера, лог игры, последний отчёт о вылете. Пароля и входа там нет. Отправить?";

    public const string TextSending = "Собираю и отправляю…";

    public const string TextDoneTitle = "Готово!";

    public const string TextCodeCaption = "Код посылки";

    public const string TextCopied = "уже скопирован";

    private readonly Func<CancellationToken, Task<LogSendResult>> _send;
    private readonly Action _close;
    private readonly Action<LogSendResult>? _onResult;
    private readonly Action? _onCancel;
    private readonly Action<string>? _log;

    public SendLogsViewModel(IReadOnlyList<string> files, Func<CancellationToken, Task<LogSendResult>> send, Action close,
        Action<LogSendResult>? onResult = null, Action? onCancel = null, Action<string>? log = null)
    {
        _log = log;
        Files = files;
        _send = send;
        _close = close;
        _onResult = onResult;
        _onCancel = onCancel;
    }

    /// <summary>Копирование в буфер — view; без него код только на экране.</summary>
    public Func<string, Task>? CopyText { get; set; }

    public IReadOnlyList<string> Files { get; }

    /// <summary>
    /// Each phase change raises the four Is* flags and re-queries both commands, so Send and Cancel
    /// go inactive as soon as Sending begins.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConsent))]
    [NotifyPropertyChangedFor(nameof(IsSending))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial SendLogsPhase Phase { get; private set; }

    public bool IsConsent => Phase == SendLogsPhase.Consent;

    public bool IsSending => Phase == SendLogsPhase.Sending;

    public bool IsDone => Phase == SendLogsPhase.Done;

    public bool IsFailed => Phase == SendLogsPhase.Failed;

    /// <summary>Код, по которому находят посылку; после отправки не меняется.</summary>
    [ObservableProperty]
    public partial string? Code { get; private set; }

    [ObservableProperty]
    public partial string? ResultText { get; private set; }

    /// <summary>Код успел лечь в буфер.</summary>
    [ObservableProperty]
    public partial bool Copied { get; private set; }

    private bool CanSend() => Phase == SendLogsPhase.Consent;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // Repeats the CanSend check because the command can still be invoked directly, and a
        // second send must not start.
        if (Phase != SendLogsPhase.Consent)
            return;

        Phase = SendLogsPhase.Sending;

        LogSendResult result;
        try
        {
            // The token is None, so a running send cannot be stopped from here, and Close refuses
            // to run until it finishes.
            result = await _send(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Упаковка/сеть не должны убивать окно — тихий «не готово» хуже явного отказа.
            _log?.Invoke($"посылка логов: сбой {ex.GetType().Name}");
            // A substitute Down result with no code keeps the flow below uniform, so it falls into
            // the Failed branch with a readable message.
            result = new LogSendResult(
                LogsResult.Down, null, "Сервер логов недоступен — попробуй позже", 0, 0, 0);
        }

        // The text is set before the branch, so both Done and Failed show the server's wording.
        ResultText = result.Text;

        // An Ok result without a code is also treated as a failure, because there would be nothing
        // to show the user.
        if (result.Result == LogsResult.Ok && result.Code is { } code)
        {
            Code = code;
            // Done is set before copying, so the code appears even if the clipboard is slow or
            // throws.
            Phase = SendLogsPhase.Done;
            if (CopyText is { } copy)
            {
                try
                {
                    await copy(code);
                    Copied = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed copy leaves the code on screen and only drops the "copied" note.
                    Copied = false;
                }
            }
        }
        else
        {
            Phase = SendLogsPhase.Failed;
        }

        // Runs once per send, after the phase is final.
        _onResult?.Invoke(result);
    }

    /// <summary>
    /// Cancel is only possible before sending; after that the window is dismissed through Close.
    /// </summary>
    private bool CanCancel() => Phase == SendLogsPhase.Consent;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        _onCancel?.Invoke();
        _close();
    }

    [RelayCommand]
    private void Close()
    {
        // Close works in Consent, Done and Failed, but not while a send is in progress.
        if (Phase == SendLogsPhase.Sending)
            return; // посреди посылки окно не закрывается

        _close();
    }
}
