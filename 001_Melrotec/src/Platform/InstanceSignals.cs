using System.IO.Pipes;
using Melrotec.Core.Platform;

namespace Melrotec.Platform;

/// <summary>
/// The show signal between two copies of the launcher on this machine: a named pipe that the
/// running copy listens on and a second copy connects to.
/// </summary>
public sealed class InstanceSignals : IInstanceSignal
{
    public const string PipeName = "Melrotec.Launcher.Show";

    /// <summary>How long a second copy waits for the running one to take the signal.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    private readonly string _pipeName;

    private InstanceSignals(string pipeName) => _pipeName = pipeName;

    public static InstanceSignals ForThisMachine() => new(PipeName + "." + Environment.UserName);

    public void Signal()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(ConnectTimeout);
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The running copy does not listen yet or is closing: the signal is lost, nothing more.
        }
    }

    public IDisposable Listen(Action onSignal)
    {
        var cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cts.Token).ConfigureAwait(false);
                    onSignal();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
        });
        return cts;
    }
}
