namespace Melrotec.Core.Sync;

public sealed class FileMover : IFileMover
{
    public static FileMover Instance { get; } = new();

    /// <summary>
    /// overwrite: true replaces an existing destination instead of throwing.
    /// </summary>
    public void Move(string source, string destination) => File.Move(source, destination, overwrite: true);
}
