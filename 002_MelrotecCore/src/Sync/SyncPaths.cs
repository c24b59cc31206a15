using Melrotec.Core.Game;

namespace Melrotec.Core.Sync;

/// <summary>
/// Четыре папки синхронизации: instance/ (файлы пака), tools/ (инструменты), state/ (состояние
/// установки) и logs/ (журналы прогонов).
/// </summary>
public sealed record SyncPaths(
    string Instance,
    string Tools,
    string State,
    string Logs)
{
    public static SyncPaths From(GameLayout layout)
    {
        // Takes the same four folders as the game layout, so sync writes where the rest of the
        // launcher reads.
        return new SyncPaths(layout.Instance, layout.Tools, layout.State, layout.Logs);
    }

    /// <summary>Раскладка из четырёх папок под одной корневой папкой.</summary>
    public static SyncPaths UnderRoot(string root) =>
        new(Path.Combine(root, "instance"), Path.Combine(root, "tools"),
            Path.Combine(root, "state"), Path.Combine(root, "logs"));
}
