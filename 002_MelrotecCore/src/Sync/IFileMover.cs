namespace Melrotec.Core.Sync;

/// <summary>
/// Moving files is abstracted behind this interface.
/// </summary>
public interface IFileMover
{
    void Move(string source, string destination);

    /// <summary>Puts the bytes in place of the file; false when the file could not be replaced.</summary>
    Task<bool> ReplaceAsync(string path, byte[] bytes);
}
