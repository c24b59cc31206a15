/*
 * Keeps a process going only if it creates the named mutex; that owner may then listen once for
 * signals, counting each and raising ShowRequested, until Dispose stops listening and releases the
 * mutex.
 */
using System;
using System.Threading;
using Melrotec.Core.Platform;

namespace Melrotec.Core;

public sealed class SingleInstance : IDisposable
{
	public const string DefaultName = @"Local\Melrotec.Launcher";

	private readonly Mutex _mutex;
	private readonly IInstanceSignal _signal;
	private IDisposable? _listening;
	private int _shows;
	private bool _disposed;
	private readonly object _gate = new();

	private SingleInstance(Mutex mutex, IInstanceSignal signal)
	{
		_mutex = mutex;
		_signal = signal;
	}

	public event Action? ShowRequested;

	public int ShowSignals => Volatile.Read(ref _shows);

	public static SingleInstance? TryAcquire(string name = DefaultName, IInstanceSignal? signal = null)
	{
		// Ownership is granted only when this call creates the mutex; createdNew false means
		// another holder exists.
		var mutex = new Mutex(initiallyOwned: true, name, out bool createdNew);
		if (createdNew)
		{
			return new SingleInstance(mutex, signal ?? NoInstanceSignal.Instance);
		}
		mutex.Dispose();
		return null;
	}

	public void StartListening()
	{
		lock (_gate)
		{
			if (_listening is not null || _disposed)
			{
				return;
			}
			_listening = _signal.Listen(OnSignal);
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_listening?.Dispose();
			_listening = null;
		}
		try
		{
			// Throws ApplicationException if called on a thread that does not own the mutex;
			// ignored so the handle still closes.
			_mutex.ReleaseMutex();
		}
		catch (ApplicationException)
		{
		}
		_mutex.Dispose();
	}

	private void OnSignal()
	{
		Interlocked.Increment(ref _shows);
		ShowRequested?.Invoke();
	}
}
