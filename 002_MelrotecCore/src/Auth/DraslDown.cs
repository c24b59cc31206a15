/*
 * Decides whether a launch may go ahead on a saved session when the session check reports the
 * service unavailable. It then turns that decision into messages, error codes and a session gate.
 * CollectAsync gathers the facts in order: the outcome, the saved session, the install check, and
 * then a server ping and a pointer check run together. It feeds them to Decide, which picks one
 * DraslDownRow. StartView and Gate map that row to user text and a SessionGate, and only Play with
 * a saved session yields a playable stub session.
 */
using Melrotec.Core.Errors;
using Melrotec.Core.Game;
using Melrotec.Core.Status;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Auth;

/// <summary>
/// Facts Decide weighs; the flags are checked in declaration order, so an earlier failing one hides
/// the later ones.
/// </summary>
public sealed record DraslDownInput(
    bool Unavailable,
    bool TokenRejected,
    bool HasSavedSession,
    bool InstallWhole,
    SecureSignal Signal,
    PointerSeen Pointer);

public sealed record DraslDownCollect(
    DraslDownRow Row,
    SecureSignal? Signal,
    PointerSeen Pointer,
    InstalledCheck? Installed);

public static class DraslDown
{
    /// <summary>
    /// Placed in the access token slot of every session StubSession builds.
    /// </summary>
    public const string StubToken = "jn-offline-stub";
    public const bool EmergencyWithAgent = false;

    /// <summary>
    /// Returns the first matching row. Example: Unavailable true, TokenRejected false, session and
    /// install present, Signal Off and Pointer Silent give Play, because only PointerSeen.Different
    /// blocks; the same input with Signal Unknown gives Silent, since anything but On or Off counts
    /// as no answer.
    /// </summary>
    public static DraslDownRow Decide(DraslDownInput i)
    {
        if (!i.Unavailable || i.TokenRejected)
        {
            return DraslDownRow.NotThisBranch;
        }

        if (!i.HasSavedSession)
        {
            return DraslDownRow.NoSession;
        }

        if (!i.InstallWhole)
        {
            return DraslDownRow.NoInstall;
        }

        if (i.Signal == SecureSignal.On)
        {
            return DraslDownRow.ServerOn;
        }

        if (i.Signal != SecureSignal.Off)
        {
            return DraslDownRow.Silent;
        }

        if (i.Pointer == PointerSeen.Different)
        {
            return DraslDownRow.PackChanged;
        }

        return DraslDownRow.Play;
    }

    /// <summary>
    /// Keeps the saved profile name and id but never reuses the saved access token.
    /// </summary>
    public static LaunchSession StubSession(Session saved) =>
        new(saved.ProfileName, StubToken, saved.ProfileId);

    public static async Task<DraslDownCollect> CollectAsync(
        SessionOutcome outcome,
        Func<CancellationToken, Task<InstalledCheck>> checkInstalled,
        Func<CancellationToken, Task<ServerStatus>> ping,
        Func<string?, CancellationToken, Task<PointerSeen>> pointer,
        Func<bool>? cacheReady,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(checkInstalled);

        // Same first two checks as Decide, done here so no install check or network call runs when
        // they fail.
        if (outcome.Status != SessionStatus.Unavailable || outcome.TokenRejected)
        {
            return new DraslDownCollect(DraslDownRow.NotThisBranch, null, PointerSeen.Silent, null);
        }

        if (outcome.Session == null)
        {
            return new DraslDownCollect(DraslDownRow.NoSession, null, PointerSeen.Silent, null);
        }

        InstalledCheck installed;
        try
        {
            // A failing check counts as not installed, except a cancellation of ct, which
            // propagates.
            installed = await checkInstalled(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!IsOuterCancel(ex, ct))
        {
            installed = new InstalledCheck(false, null, -1);
        }

        // A null cacheReady skips the cache condition; a whole install with no version string
        // still counts as missing.
        bool whole = installed.Whole
            && !string.IsNullOrEmpty(installed.InstalledVersion)
            && (cacheReady == null || cacheReady());
        if (!whole)
        {
            return new DraslDownCollect(DraslDownRow.NoInstall, null, PointerSeen.Silent, installed);
        }

        // Both probes start before either is awaited, so the wait is the longer of the two rather
        // than their sum; the wrappers fault only on cancellation of ct.
        Task<ServerStatus> pingTask = PingSafeAsync(ping, ct);
        Task<PointerSeen> pointerTask = PointerSafeAsync(pointer, installed.InstalledVersion, ct);
        await Task.WhenAll(pingTask, pointerTask).ConfigureAwait(false);

        ServerStatus status = await pingTask.ConfigureAwait(false);
        PointerSeen pointerValue = await pointerTask.ConfigureAwait(false);
        // A server that does not answer gives no signal, so Decide refuses it as Silent.
        SecureSignal signal = status.Up ? status.Secure : SecureSignal.Unknown;
        // The first four inputs are fixed because every earlier return already ruled out their
        // other values.
        return new DraslDownCollect(
            Decide(new DraslDownInput(true, false, true, true, signal, pointerValue)),
            signal,
            pointerValue,
            installed);
    }

    /// <summary>
    /// Any other row, including NotThisBranch, NoSession and NoInstall, falls back to the generic
    /// unavailable text and code.
    /// </summary>
    public static (string Message, LauncherErrorCode Code, bool AllowPlay) StartView(DraslDownRow row)
    {
        return row switch
        {
            DraslDownRow.Play => (
                LauncherErrors.TextDraslDownReady,
                LauncherErrorCode.DraslDownPlayed,
                true),
            DraslDownRow.PackChanged => (
                LauncherErrors.TextDraslDownPackChanged,
                LauncherErrorCode.DraslDownPackChanged,
                false),
            DraslDownRow.ServerOn => (
                LauncherErrors.TextDraslDownServerOn,
                LauncherErrorCode.DraslDownServerOn,
                false),
            DraslDownRow.Silent => (
                LauncherErrors.TextDraslDownSilent,
                LauncherErrorCode.DraslDownSilent,
                false),
            _ => (
                SessionService.TextUnavailable,
                LauncherErrorCode.SessionUnavailable,
                false),
        };
    }

    /// <summary>
    /// Play without a saved session is downgraded to NoSession, so a stub session is never built
    /// from null.
    /// </summary>
    public static SessionGate Gate(DraslDownCollect c, Session? saved)
    {
        ArgumentNullException.ThrowIfNull(c);
        switch (c.Row)
        {
            case DraslDownRow.Play:
                if (saved != null)
                {
                    // A missing signal is reported as Off, the only signal value Decide lets
                    // through to Play.
                    return SessionGate.EmergencyOk(
                        StubSession(saved),
                        c.Signal ?? SecureSignal.Off,
                        LauncherErrors.TextDraslDownPlayed);
                }

                return new SessionGate(
                    null,
                    SessionService.TextUnavailable,
                    false,
                    false,
                    null,
                    DraslDownRow.NoSession,
                    null);

            case DraslDownRow.PackChanged:
            case DraslDownRow.ServerOn:
            case DraslDownRow.Silent:
            {
                // Refusals reuse StartView so the gate message and error code match the start view
                // for the same row.
                var view = StartView(c.Row);
                return new SessionGate(null, view.Message, false, false, view.Code, c.Row, c.Signal);
            }

            default:
                // Other rows carry no error code.
                return new SessionGate(
                    null,
                    SessionService.TextUnavailable,
                    false,
                    false,
                    null,
                    c.Row,
                    c.Signal);
        }
    }

    /// <summary>
    /// Only a cancellation while ct itself is cancelled escapes; an OperationCanceledException from
    /// an inner timeout with ct still live is swallowed like any other failure.
    /// </summary>
    private static bool IsOuterCancel(Exception ex, CancellationToken ct) =>
        ex is OperationCanceledException && ct.IsCancellationRequested;

    private static async Task<ServerStatus> PingSafeAsync(Func<CancellationToken, Task<ServerStatus>> ping, CancellationToken ct)
    {
        if (ping == null)
        {
            return ServerStatus.Down;
        }

        try
        {
            // A null status from the delegate is treated the same as no answer.
            return await ping(ct).ConfigureAwait(false) ?? ServerStatus.Down;
        }
        catch (Exception ex) when (!IsOuterCancel(ex, ct))
        {
            return ServerStatus.Down;
        }
    }

    private static async Task<PointerSeen> PointerSafeAsync(
        Func<string?, CancellationToken, Task<PointerSeen>>? pointer,
        string? installedVersion,
        CancellationToken ct)
    {
        if (pointer == null)
        {
            // Silent here does not block Play, because Decide refuses only PointerSeen.Different.
            return PointerSeen.Silent;
        }

        try
        {
            return await pointer(installedVersion, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!IsOuterCancel(ex, ct))
        {
            return PointerSeen.Silent;
        }
    }

    /// <summary>
    /// Rows outside the six listed, such as NotThisBranch, report NONE.
    /// </summary>
    public static string ReportValue(DraslDownRow row) => row switch
    {
        DraslDownRow.NoSession => "NO_SESSION",
        DraslDownRow.NoInstall => "NO_INSTALL",
        DraslDownRow.Play => "PLAY",
        DraslDownRow.PackChanged => "PACK_CHANGED",
        DraslDownRow.ServerOn => "SERVER_ON",
        DraslDownRow.Silent => "SILENT",
        _ => "NONE",
    };
}
