namespace Melrotec.Core.Prepare;

/// <summary>боевые файловые операции мод-бака: существующий путь — включая битую ссылку,
/// перемещение — без перезаписи.</summary>
public sealed class BakFileOps : IBakFileOps
{
    public static BakFileOps Instance { get; } = new();

    public bool Exists(string path) =>
        // битая ссылка не видна File.Exists, но у неё есть LinkTarget
        File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget != null;

    public void Move(string source, string destination) =>
        File.Move(source, destination, overwrite: false);
}
