/*
 * Abstracts a launched game process that callers can await until exit.
 */
namespace Melrotec.Core.Game;

public interface IGameProcess : IDisposable
{
    /// <summary>
    /// Implementers may omit this, since the default returns null.
    /// </summary>
    int? ProcessId => null;
    string ExecutablePath { get; }
    Task<int> WaitForExitAsync(CancellationToken ct);
}
