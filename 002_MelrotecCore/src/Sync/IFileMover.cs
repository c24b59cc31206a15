namespace Melrotec.Core.Sync;

/// <summary>
/// Moving files is abstracted behind this interface.
/// </summary>
public interface IFileMover
{
    void Move(string source, string destination);
}
