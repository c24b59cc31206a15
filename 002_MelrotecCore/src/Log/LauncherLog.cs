using System;
using System.Globalization;
using System.IO;

namespace Melrotec.Core.Log;

/// <summary>
/// Видимый лог лаунчера: файл по дате <c>launcher-YYYYMMDD.log</c> в папке логов.
/// Каждая строка прогоняется через <see cref="SecretRedactor"/> ДО записи. Сбой
/// записи лога глотается: лог не должен ронять лаунчер.
/// </summary>
public sealed class LauncherLog
{
    private readonly string? _dir;
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _gate = new();

    /// <summary>Лог без файла — не пишет ничего.</summary>
    public static LauncherLog None { get; } = new LauncherLog(null);

    public LauncherLog(string? logsDir, Func<DateTimeOffset>? clock = null)
    {
        _dir = logsDir;
        // Local time, so the file name and timestamps follow the player's date rather than UTC.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>Файл текущего дня (дата локального времени).</summary>
    public string? CurrentFile =>
        _dir is null ? null : Path.Combine(_dir, "launcher-" + _clock().ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : message + " | " + ex.GetType().Name + ": " + ex.Message);

    private void Write(string level, string message)
    {
        var file = CurrentFile;
        if (file is null)
            return;
        // Newlines are flattened after redaction so a message can never forge an extra log line.
        var line = SecretRedactor.Redact(message).Replace('\r', ' ').Replace('\n', ' ');
        var formatted = _clock().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        + " " + level + " " + line + Environment.NewLine;
        // The lock keeps lines from concurrent callers from interleaving in the file.
        lock (_gate)
        {
            try
            {
                // The folder is recreated on every write so logging recovers if it is deleted
                // mid-run.
                Directory.CreateDirectory(_dir!);
                File.AppendAllText(file, formatted);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
