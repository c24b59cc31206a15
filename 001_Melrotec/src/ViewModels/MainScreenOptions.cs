/*
 * Gathers the main screen's optional environment and dependencies into one immutable record. Every
 * parameter has a default, so callers set only what they need by name or with a with-expression.
 */
using System.Windows.Input;
using Melrotec.Core.Memory;
using Melrotec.Core.News;
using Melrotec.Core.Skin;
using Melrotec.Core.Status;

namespace Melrotec.ViewModels;

/// <summary>
/// Все, чем главный экран отличается от голого: окружение и зависимости,
/// собранные в одну запись. <see cref="None"/> — значения по умолчанию.
/// </summary>
public sealed record MainScreenOptions(
    string? GameRoot = null,
    Action<string>? OpenPath = null,
    MemoryChoice? Memory = null,
    Func<ICommand, Action, SettingsViewModel>? Settings = null,
    Func<bool>? GameRunningNow = null,
    Func<TimeSpan, Action, IDisposable>? StartTimer = null,
    Action? OnTooOld = null,
    Action? OpenSendLogs = null,
    bool SendLogsBuilt = true,
    Func<CancellationToken, Task<ServerStatus>>? PingServer = null,
    Func<TimeSpan, Action, IDisposable>? StartStatusTimer = null,
    Action<string, string>? Report = null,
    bool ServerStatusBuilt = true,
    bool NewsBuilt = true,
    Func<Task<NewsLoad>>? LoadNews = null,
    bool SkinBuilt = true,
    Func<CancellationToken, Task<SkinProfile>>? LoadSkin = null,
    Func<DateTimeOffset>? Clock = null)
{
    /// <summary>
    /// Shared all-defaults instance: every delegate, GameRoot and Memory are null, and the four
    /// Built flags are true.
    /// </summary>
    public static MainScreenOptions None { get; } = new();
}
