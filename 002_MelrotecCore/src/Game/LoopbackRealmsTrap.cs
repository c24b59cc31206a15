using System.Net;
using System.Net.Sockets;

namespace Melrotec.Core.Game;

/// <summary>
/// Ловушка Realms: слушает порт на петле, чтобы обращения игры туда не уходили наружу, и считает
/// подключения. Порт занят — PortBusy, порт запрещён системой — PortExcluded; IPv6 — если вышло.
/// </summary>
public sealed class LoopbackRealmsTrap : IRealmsTrap
{
    /// <summary>
    /// Filled only inside Start, before the trap is handed out, so Dispose reads a list that no
    /// longer changes.
    /// </summary>
    private readonly List<TcpListener> _listeners = [];
    private readonly CancellationTokenSource _stop = new();
    private int _hits;

    private LoopbackRealmsTrap(RealmsGuardState state) => State = state;

    public RealmsGuardState State { get; }
    public bool Ipv6 { get; private set; }
    public int Hits => Volatile.Read(ref _hits);

    public static IRealmsTrap Start(int port)
    {
        var v4 = new TcpListener(IPAddress.Loopback, port);
        try
        {
            // Socket errors other than the two caught below reach the caller.
            v4.Start();
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            // A busy or forbidden port gives a trap with no listeners: Hits stays 0 and Dispose
            // stops nothing.
            return new LoopbackRealmsTrap(RealmsGuardState.PortBusy);
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.AccessDenied)
        {
            return new LoopbackRealmsTrap(RealmsGuardState.PortExcluded);
        }

        var trap = new LoopbackRealmsTrap(RealmsGuardState.Trap);
        trap.Accept(v4);
        // IPv4 alone decides the state; IPv6 is only added to a working trap.
        if (Socket.OSSupportsIPv6)
        {
            var v6 = new TcpListener(IPAddress.IPv6Loopback, port);
            try
            {
                v6.Start();
                trap.Ipv6 = true;
                trap.Accept(v6);
            }
            catch (SocketException)
            {
                // Only the IPv4 side traps; the report says so through Ipv6.
            }
        }
        return trap;
    }

    private void Accept(TcpListener listener)
    {
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Each connection is counted and closed at once; nothing is read from it.
                    using var client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                    Interlocked.Increment(ref _hits);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    // Cancellation, a stopped listener or any socket error ends this loop for
                    // good.
                    return;
                }
            }
        });
    }

    public void Dispose()
    {
        // Cancelling first ends pending accepts by cancellation; Stop then frees the port.
        _stop.Cancel();
        foreach (var listener in _listeners)
            listener.Stop();
    }
}
