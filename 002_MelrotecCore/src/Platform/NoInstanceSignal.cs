namespace Melrotec.Core.Platform;

/// <summary>Сигнал единственного экземпляра, который ничего не делает:
/// сигнал никуда не уходит, подписка ничего не слушает.</summary>
public sealed class NoInstanceSignal : IInstanceSignal
{
    public static readonly NoInstanceSignal Instance = new();

    /// <summary>Все пустые подписки — один экземпляр.</summary>
    private sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();
        public void Dispose() { }
    }

    private NoInstanceSignal() { }

    public void Signal() { }

    /// <summary>
    /// Returns the one shared empty subscription. onSignal is never called, and disposing the
    /// result does nothing, so it can be disposed any number of times.
    /// </summary>
    public IDisposable Listen(Action onSignal) => Nothing.Instance;
}
