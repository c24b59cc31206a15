/*
 * Existence check and move behind an interface, so file operations can be replaced.
 */
namespace Melrotec.Core.Prepare;

public interface IBakFileOps
{
    bool Exists(string path);
    void Move(string source, string destination);
}
