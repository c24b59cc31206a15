using System.Text.Json;
using System.Text.Json.Serialization;
using Melrotec.Core.Contract;

namespace Melrotec.Core.Sync;

/// <summary>
/// Запись об установленной версии: версия, отпечаток manifest и время установки.
/// </summary>
public sealed record InstalledRecord(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("manifest_sha256")] string ManifestSha256,
    [property: JsonPropertyName("installed_at")] DateTimeOffset InstalledAt);

/// <summary>
/// Установленная версия: её запись, проверенный manifest и его байты.
/// </summary>
public sealed record InstalledVersion(InstalledRecord Record, Manifest Manifest, byte[] Bytes);

/// <summary>
/// Состояние лаунчера в каталоге state: установленная версия, сохранённые manifest и ожидающие публикации.
/// Неполный или испорченный файл читается как «ничего нет», а не как ошибка.
/// </summary>
public sealed class SyncState
{
    private readonly string _dir;

    /// <summary>Сколько ожидающих публикаций хранится; более старые отбрасываются.</summary>
    public const int MaxPending = 8;

    public SyncState(string stateDir) => _dir = stateDir;

    public string InstalledPath => Path.Combine(_dir, "installed.json");

    /// <summary>Путь к сохранённому manifest версии; номер версии проверяется по контракту.</summary>
    public string ManifestPath(string version)
    {
        // Only versions that pass VersionId.IsValid reach Path.Combine, so a version string can
        // never be turned into a path outside the state directory.
        if (!VersionId.IsValid(version))
        {
            throw new ArgumentException("номер версии не по контракту", nameof(version));
        }

        return Path.Combine(_dir, "manifest-" + version + ".json");
    }

    /// <summary>
    /// Запись из <see cref="InstalledPath"/>; отсутствующая, нечитаемая или не по контракту — null.
    /// </summary>
    public InstalledRecord? ReadInstalled()
    {
        try
        {
            if (!File.Exists(InstalledPath))
            {
                return null;
            }

            var raw = File.ReadAllBytes(InstalledPath);
            var r = JsonSerializer.Deserialize<InstalledRecord>(raw);
            // A record that deserializes but has a bad version or hash counts as absent, so
            // callers see "nothing installed" and never a half-valid record.
            return r is not null && VersionId.IsValid(r.Version) && VersionId.IsSha256(r.ManifestSha256)
                ? r
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Испорченная запись — как будто ничего не установлено.
            return null;
        }
    }

    /// <summary>
    /// Установленная версия, если её manifest на месте, совпадает по отпечатку с записью и разбирается; иначе null.
    /// </summary>
    public InstalledVersion? LoadInstalled()
    {
        var rec = ReadInstalled();
        if (rec is null)
        {
            return null;
        }

        try
        {
            var path = ManifestPath(rec.Version);
            if (!File.Exists(path))
            {
                return null;
            }

            var mbytes = File.ReadAllBytes(path);
            // The manifest is trusted only if its SHA-256 in lowercase hex matches the record
            // exactly; an ordinal comparison means an uppercase hash in the record never matches.
            if (!Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(mbytes))
                    .Equals(rec.ManifestSha256, StringComparison.Ordinal))
            {
                return null;
            }

            // The version from the record is passed to Parse, so a manifest stored under one
            // version name cannot be accepted as another version.
            var pm = Manifest.Parse(mbytes, rec.Version);
            return pm.Verdict == ContractVerdict.Ok ? new InstalledVersion(rec, pm.Manifest, mbytes) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Manifest недоступен — установленной версии нет.
            return null;
        }
    }

    /// <summary>
    /// Атомарно записать manifest. Запись manifest не двигает <see cref="InstalledPath"/> — только файл пишется.
    /// </summary>
    public void WriteManifest(string version, byte[] bytes) =>
        AtomicWrite(ManifestPath(version), bytes);

    /// <summary>Путь state с записями ожидающих публикаций — по одной на публикацию.</summary>
    public string PendingPath => Path.Combine(_dir, "pending.json");

    /// <summary>Записать ещё одну ожидающую публикацию: её manifest и запись в список (запись той же версии заменяется).</summary>
    public void WritePending(string version, string manifestSha256, byte[] manifestBytes)
    {
        // The manifest is written before the list, so a crash in between leaves an orphan
        // manifest, never a list entry without a file.
        WriteManifest(version, manifestBytes);
        // Dropping the old entry and appending the new one puts a republished version at the end,
        // as the newest.
        var list = ReadPendingRecords().Where(r => r.Version != version).ToList();
        list.Add(new InstalledRecord(version, manifestSha256, DateTimeOffset.UtcNow));
        // The list is in insertion order, so Skip keeps the last MaxPending entries. For example,
        // with 9 entries Skip(1) drops the oldest.
        if (list.Count > MaxPending)
        {
            // Лишние — самые старые; в state не копятся.
            list = list.Skip(list.Count - MaxPending).ToList();
        }

        AtomicWrite(PendingPath, JsonSerializer.SerializeToUtf8Bytes(list));
    }

    /// <summary>Manifest ожидающих публикаций; пропавшие, с чужим отпечатком и неразобранные пропускаются молча.</summary>
    public IReadOnlyList<Manifest> LoadPending()
    {
        var result = new List<Manifest>();
        // Records come back already filtered by version and hash format, so ManifestPath cannot
        // throw here.
        foreach (var rec in ReadPendingRecords())
        {
            try
            {
                var path = ManifestPath(rec.Version);
                if (!File.Exists(path))
                {
                    continue;
                }

                var mbytes = File.ReadAllBytes(path);
                if (!Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(mbytes))
                        .Equals(rec.ManifestSha256, StringComparison.Ordinal))
                {
                    continue;
                }

                var pm = Manifest.Parse(mbytes, rec.Version);
                if (pm.Verdict == ContractVerdict.Ok)
                {
                    result.Add(pm.Manifest);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Manifest недоступен — запись пропускается.
            }
        }

        return result;
    }

    /// <summary>
    /// Убрать список ожидающих публикаций.
    /// </summary>
    public void ClearPending()
    {
        try
        {
            File.Delete(PendingPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Не удалось удалить — не помеха.
        }
    }

    private List<InstalledRecord> ReadPendingRecords()
    {
        try
        {
            if (!File.Exists(PendingPath))
            {
                return new List<InstalledRecord>();
            }

            var raw = File.ReadAllBytes(PendingPath);
            var list = JsonSerializer.Deserialize<List<InstalledRecord>>(raw);
            // Null elements and elements not in the contract are dropped one by one, so a single
            // bad entry does not empty the whole list.
            return list?.Where(r => r is not null &&
                    VersionId.IsValid(r.Version) &&
                    VersionId.IsSha256(r.ManifestSha256)).ToList()
                ?? new List<InstalledRecord>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Повреждённый state считается пустым.
            return new List<InstalledRecord>();
        }
    }

    public void WriteInstalled(InstalledRecord record) =>
        AtomicWrite(InstalledPath, JsonSerializer.SerializeToUtf8Bytes(record));

    /// <summary>Атомарная запись: во временный файл в том же каталоге, затем замена.</summary>
    public static void AtomicWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target, so Move stays on one volume and replaces the file
        // in a single step; a reader sees either the old content or the new, never a partial file.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes);
            // The data is flushed to disk before the rename, so after a power loss the new name
            // cannot point at unwritten data.
            fs.Flush(flushToDisk: true);
        }

        File.Move(tmp, path, overwrite: true);
    }
}
