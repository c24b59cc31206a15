/*
 * Signal sends a notice; Listen registers a callback and returns an IDisposable tied to that
 * listening.
 */
namespace Melrotec.Core.Platform;

public interface IInstanceSignal
{
    void Signal();
    IDisposable Listen(Action onSignal);
}
