/*
 * Builds a sync plan by comparing the target manifest with files and tools found on disk, and with
 * the previous and pending manifests. Plan gives each manifest file and tool a reason, collects
 * stale paths to delete and counts personal files left in place. SyncPlan then derives the
 * downloads and their unique hashes.
 */
using Melrotec.Core.Contract;
using Melrotec.Core.Paths;

namespace Melrotec.Core.Sync;

/// <summary>
/// Immutable output of Plan: per-file and per-tool decisions, paths to delete, and how many dropped
/// personal files stay on disk.
/// </summary>
public sealed record SyncPlan(
    IReadOnlyList<PlannedFile> Files,
    IReadOnlyList<PlannedTool> Tools,
    IReadOnlyList<string> Deletes,
    int RemovedPersonalKept)
{
    public IEnumerable<PlannedFile> Downloads => Files.Where(f => f.Download);

    /// <summary>Уникальные объекты для скачивания (дедуп по хешу).</summary>
    public IReadOnlyList<string> ObjectsToDownload =>
        Downloads.Select(f => f.File.Sha256).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Counts planned files with the given reason; tools are not included.
    /// </summary>
    public int Count(SyncReason r) => Files.Count(f => f.Reason == r);
}

public sealed class SyncRefusedException(string message) : Exception(message);

public sealed class LocalFolderRefusedException(string message) : Exception(message);

public static class SyncPlanner
{
    public static SyncPlan Plan(Manifest manifest, Manifest? previous,
        IReadOnlyDictionary<string, DiskEntry> files,
        IReadOnlyDictionary<string, DiskEntry> tools,
        IReadOnlyList<Manifest>? pending = null)
    {
        // An empty file list is refused outright, so a blank manifest can never turn into deleting
        // every previously tracked file.
        if (manifest.Files.Count == 0)
            throw new SyncRefusedException("в манифесте нет файлов — версия отвергнута");
        if (!InstancePathValidator.ValidateAll(manifest.Files.Select(f => f.Path), out var bad))
            throw new SyncRefusedException("путь в манифесте отвергнут: " + bad);

        // Paths are compared ignoring case here, as in keep and former, so paths differing only in
        // case count as one file.
        var prev = previous?.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase)
                   ?? new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);

        var planned = new List<PlannedFile>(manifest.Files.Count);
        foreach (var f in manifest.Files)
        {
            files.TryGetValue(f.Path, out var e);
            SyncReason reason;
            // Checks run in order. A file missing on disk is New. An existing Personal file is
            // never overwritten. Matching size and hash is Keep. A hash that differs from the
            // previous manifest's is Changed. Anything else is Corrupt, such as a disk mismatch
            // while the manifest hash stayed the same, or a path absent from previous.
            if (e == null) reason = SyncReason.New;
            else if (f.Mode == PackFileMode.Personal) reason = SyncReason.PersonalKept;
            else if (e.Size == f.Size && string.Equals(e.Sha256, f.Sha256, StringComparison.Ordinal)) reason = SyncReason.Keep;
            else if (prev.TryGetValue(f.Path, out var p) && !string.Equals(p.Sha256, f.Sha256, StringComparison.Ordinal)) reason = SyncReason.Changed;
            else reason = SyncReason.Corrupt;
            planned.Add(new PlannedFile(f, reason));
        }

        var keep = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

        var former = new Dictionary<string, (string path, bool personal, bool inPrevious)>(StringComparer.OrdinalIgnoreCase);
        // Merges file entries across manifests: a path stays personal if any manifest marked it
        // so, and inPrevious is true if the previous manifest listed it.
        void AddManifest(Manifest? m, bool isPrevious)
        {
            foreach (var f in m?.Files ?? [])
            {
                // Any mode other than the default counts as personal here, so such paths are never
                // queued for deletion.
                var personal = f.Mode != default;
                former[f.Path] = former.TryGetValue(f.Path, out var got)
                    ? (got.path, got.personal || personal, got.inPrevious || isPrevious)
                    : (f.Path, personal, isPrevious);
            }
        }

        AddManifest(previous, isPrevious: true);

        // Pending manifests add deletion candidates but never set inPrevious, so a personal file
        // known only from them is neither deleted nor counted.
        foreach (var m in pending ?? [])
            AddManifest(m, isPrevious: false);

        var deletes = new List<string>();
        var removedPersonalKept = 0;
        // Example: previous lists a.dat (normal) and cfg.ini (personal), and the current manifest
        // lists neither. a.dat goes to deletes, while cfg.ini stays on disk and
        // removedPersonalKept becomes 1.
        foreach (var (path, personal, inPrevious) in former.Values)
            if (!keep.Contains(path))
            {
                if (!personal) deletes.Add(path);
                else if (inPrevious) removedPersonalKept++;
            }

        var plannedTools = manifest.Tools.Select(t =>
        {
            tools.TryGetValue(t.FileName, out var e);
            // Tools are matched by file name and have no Changed case, so any size or hash
            // mismatch is Corrupt.
            var reason = e == null ? SyncReason.New
                       : e.Size == t.Size && string.Equals(e.Sha256, t.Sha256, StringComparison.Ordinal) ? SyncReason.Keep
                       : SyncReason.Corrupt;
            return new PlannedTool(t, reason);
        }).ToList();

        return new SyncPlan(planned, plannedTools, deletes, removedPersonalKept);
    }
}
