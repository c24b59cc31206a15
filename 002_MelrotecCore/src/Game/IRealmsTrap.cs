/*
 * A disposable guard that exposes its state, an Ipv6 flag and a count of hits.
 */
namespace Melrotec.Core.Game;

public interface IRealmsTrap : IDisposable
{
    RealmsGuardState State { get; }
    bool Ipv6 { get; }
    int Hits { get; }
}
