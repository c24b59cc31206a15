/*
 * Answers questions about a process by its pid through three injectable lookups. By default these
 * lookups use System.Diagnostics.Process through the private constructor behind Instance. A pid of
 * zero or below, or a known lookup failure, yields a fallback value instead of an exception. Tests
 * can pass their own delegates instead.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;

namespace Melrotec.Core.Game;

public sealed class SystemProcessProbe : IProcessProbe
{
    private readonly Func<int, bool> _hasExited;
    private readonly Func<int, DateTime> _startUtc;
    private readonly Func<int, string> _name;

    private SystemProcessProbe() : this(
            pid => { using var p = Process.GetProcessById(pid); return p.HasExited; },
            pid => { using var p = Process.GetProcessById(pid); return p.StartTime.ToUniversalTime(); },
            pid => { using var p = Process.GetProcessById(pid); return p.ProcessName; })
    { }

    public SystemProcessProbe(Func<int, bool> hasExited, Func<int, DateTime> startUtc, Func<int, string> name)
    {
        _hasExited = hasExited;
        _startUtc = startUtc;
        _name = name;
    }

    public bool IsAlive(int pid)
    {
        if (pid <= 0)
        {
            return false;
        }

        // ArgumentException and InvalidOperationException count as an exited process. Access or
        // platform errors count as alive, since a process that exists but cannot be inspected
        // raises those errors.
        try
        {
            return !_hasExited(pid);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException
            or NotSupportedException)
        {
            return true;
        }
    }

    public DateTime? StartTimeUtc(int pid) => With(pid, p => (DateTime?)_startUtc(p), null);

    /// <summary>
    /// On failure this returns null despite its non-nullable string type.
    /// </summary>
    public string Name(int pid) => With(pid, _name, null!);

    /// <summary>
    /// Catches only the listed exception types, so any other exception thrown by f propagates to
    /// the caller.
    /// </summary>
    private static T With<T>(int pid, Func<int, T> f, T fallback)
    {
        if (pid <= 0)
        {
            return fallback;
        }

        try
        {
            return f(pid);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException or UnauthorizedAccessException)
        {
            return fallback;
        }
    }

    public static readonly SystemProcessProbe Instance = new();
}
