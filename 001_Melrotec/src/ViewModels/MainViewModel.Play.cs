using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melrotec.Core.Auth;
using Melrotec.Core.Errors;
using Melrotec.Core.Game;

namespace Melrotec.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty] public partial string? Warning { get; private set; }
    [ObservableProperty] public partial string? ReadyText { get; private set; }
    [ObservableProperty] public partial string? ProgressText { get; private set; }
    [ObservableProperty] public partial double Progress { get; private set; }
    [ObservableProperty] public partial bool IsProgressIndeterminate { get; private set; }
    [ObservableProperty] public partial string? ErrorText { get; private set; }
    [ObservableProperty] public partial bool ShowLogActions { get; private set; }
    [ObservableProperty] public partial bool CanSendLogs { get; private set; }
    [ObservableProperty] public partial string? GuardMessage { get; private set; }

    /// <summary>
    /// CanPlay is re-evaluated whenever IsPlaying changes, so the button is disabled during a run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    public partial bool IsPlaying { get; private set; }

    private bool CanPlay() => _play is not null && !IsPlaying;

    /// <summary>«Играть»: runs the play steps and shows how far they got and how they ended.</summary>
    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        IsPlaying = true;
        // Clears what the previous run left on screen before the first progress report.
        ErrorText = GuardMessage = Warning = ReadyText = null;
        ShowLogActions = CanSendLogs = false;
        OnPlayProgress(new PlayProgress(PlayStage.Session, GameRunner.TextChecking, 0, 0));
        PlayResult result;
        try
        {
            // Progress<T> posts back to this (the window's) thread.
            result = await _play!(new Progress<PlayProgress>(OnPlayProgress), CancellationToken.None);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure except cancellation becomes a generic launch failure; cancellation
            // propagates out of the command.
            result = new PlayResult(PlayOutcome.Failed, GameRunner.TextLaunchFailed, null, null)
                { ErrorCode = LauncherErrorCode.LaunchFailed };
        }
        finally
        {
            // Reset in finally, so the command works again after an exception.
            IsPlaying = false;
        }

        // Progress keeps its last value; only the text is cleared.
        ProgressText = null;
        Warning = result.Warning;
        // Outcomes not listed here show nothing beyond the warning.
        switch (result.Outcome)
        {
            case PlayOutcome.NeedsLogin:
                _needsLogin?.Invoke();
                break;
            case PlayOutcome.TooOld:
                Options.OnTooOld?.Invoke();
                break;
            case PlayOutcome.GameRunning:
                GuardMessage = result.Message;
                break;
            case PlayOutcome.ExitedWithError or PlayOutcome.Failed:
                ShowError(result.Message, result.ErrorCode);
                break;
        }
    }

    /// <summary>
    /// The sign-in server did not answer at start: the row's text goes under «Играть» when the installed
    /// version may run, else it is the error with the log buttons its code has.
    /// </summary>
    public void ShowDraslDown(DraslDownRow row)
    {
        var (message, code, allowPlay) = DraslDown.StartView(row);
        if (allowPlay)
            ReadyText = message;
        else
            ShowError(message, code);
    }

    private void ShowError(string? message, LauncherErrorCode? code)
    {
        ErrorText = message;
        // Without a code only the text changes; the log button flags keep their earlier state.
        if (code is { } known)
        {
            var error = LauncherErrors.Get(known, Options.SendLogsBuilt);
            ShowLogActions = error.ShowLogs;
            // Sending logs is offered only when the build has it, whatever the error entry says.
            CanSendLogs = error.OffersSendLogs && Options.SendLogsBuilt;
        }
    }

    private void OnPlayProgress(PlayProgress p)
    {
        ProgressText = p.Text;
        // A total of zero or less gives an indeterminate bar at 0; 3 of 12 gives 25.
        IsProgressIndeterminate = p.Total <= 0;
        Progress = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
    }
}
