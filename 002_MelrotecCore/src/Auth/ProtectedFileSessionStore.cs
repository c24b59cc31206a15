namespace Melrotec.Core.Auth;

/// <summary>
/// <see cref="ISessionStore"/> file store: reads/writes bytes through injected protect/unprotect hooks. The store writes <c>&lt;dir&gt;/session.dat</c>.
/// </summary>
public class ProtectedFileSessionStore : ISessionStore
{
    private readonly string _dir;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    /// <param name="dir">Directory that holds the session file.</param>
    /// <param name="protect">Encrypts plaintext bytes; throws <see cref="T:System.Security.Cryptography.CryptographicException"/> when protection cannot run for this profile.</param>
    /// <param name="unprotect">Decrypts protected bytes; throws <see cref="T:System.Security.Cryptography.CryptographicException"/> when the ciphertext belongs to a different profile or identity.</param>
    public ProtectedFileSessionStore(string dir, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _dir = dir;
        _protect = protect;
        _unprotect = unprotect;
    }

    public string FilePath => Path.Combine(_dir, "session.dat");

    public string TempPath => FilePath + ".tmp";

    /// <summary>
    /// Returns null when no file exists or when decryption fails, such as a file written under
    /// another profile, so the caller sees no saved login.
    /// </summary>
    public Session? Load()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        byte[] plain;
        try
        {
            plain = _unprotect(File.ReadAllBytes(FilePath));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }

        try
        {
            return Session.FromJsonBytes(plain);
        }
        finally
        {
            // Decrypted JSON is wiped from memory once parsed, even when parsing throws.
            Array.Clear(plain);
        }
    }

    public void Save(Session session)
    {
        // Creates the directory on first save; it is a no-op when it already exists.
        Directory.CreateDirectory(_dir);

        byte[] plain = session.ToJsonBytes();
        try
        {
            byte[] protected_ = _protect(plain);
            try
            {
                // Writing a temp file and then moving it over the real one keeps a crash mid-write
                // from leaving a truncated session.dat.
                File.WriteAllBytes(TempPath, protected_);
                File.Move(TempPath, FilePath, overwrite: true);
            }
            catch
            {
                // On failure the partial temp file is removed before rethrowing; cleanup errors
                // are ignored so the original exception surfaces.
                TryDelete(TempPath);
                throw;
            }
        }
        finally
        {
            Array.Clear(plain);
        }
    }

    public void Forget()
    {
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }

        // A temp file left by an interrupted save is removed too, so no protected copy survives
        // Forget.
        if (File.Exists(TempPath))
        {
            File.Delete(TempPath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
