namespace Melrotec.Core.Sync;

public sealed class FileMover : IFileMover
{
    public static FileMover Instance { get; } = new();

    /// <summary>
    /// overwrite: true replaces an existing destination instead of throwing.
    /// </summary>
    public void Move(string source, string destination) => File.Move(source, destination, overwrite: true);

    /// <summary>
    /// Writes a draft beside the file and moves it over, so the file is never half-written; a busy
    /// or locked file gives false and leaves no draft.
    /// </summary>
    public async Task<bool> ReplaceAsync(string path, byte[] bytes)
    {
        var draft = path + ".jn-tmp";
        try
        {
            await File.WriteAllBytesAsync(draft, bytes).ConfigureAwait(false);
            Move(draft, path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(draft); }
            catch (Exception d) when (d is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
