using System.Text.RegularExpressions;

namespace Melrotec.Core.Auth;

/// Durable per-install client id that stays stable across restarts. A random GUID is
/// generated on first use, written atomically (temp + Move) to *client.id* under a
/// folder in %APPDATA%, and reloaded thereafter. A corrupt file is silently replaced
/// with a fresh id.
public sealed partial class ClientIdStore {
    private readonly string _dir;
    private readonly object _gate = new();

    /// *dir* defaults to *DefaultDir*; it is injectable so the store can live under a
    /// temp directory in tests.
    public ClientIdStore(string? dir = null) => _dir = dir ?? DefaultDir;

    /// Default location: a folder under %APPDATA%.
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Melrotec");

    /// Full path of the *client.id* file.
    public string FilePath => Path.Combine(_dir, "client.id");

    /// Durability check: can the id be made reboot-stable here (i.e. *client.id* exists
    /// or could be created in the app-data folder)?
    public bool TryEnsure() {
        try {
            GetOrCreate();
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// Idempotent: existing valid id → that id; missing / empty / wrong shape →
    /// fresh lowercase hex GUID (no dashes), written atomically. Serialised by
    /// the lock: concurrent calls agree on the same id.
    public string GetOrCreate() {
        lock (_gate) {
            try {
                if (File.Exists(FilePath)) {
                    var existing = File.ReadAllText(FilePath).Trim();
                    // The file is trimmed first, so a trailing newline added by an editor still
                    // matches; any other text, including uppercase hex or dashes, is replaced.
                    if (IdRegex().IsMatch(existing))
                        return existing;
                }
            } catch (IOException) { }

            // The "N" format gives 32 lowercase hex digits, the exact shape IdRegex accepts, so
            // the next call reloads this id.
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(_dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, id);
            // Move with overwrite replaces client.id in a single rename, so a reader sees either
            // the old file or the full new id, never a half-written one.
            File.Move(tmp, FilePath, overwrite: true);
            return id;
        }
    }

    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRegex();
}
