/*
 * Queries about a process by pid. StartTimeUtc is nullable, so an unknown start time is a valid
 * answer.
 */
namespace Melrotec.Core.Game;

public interface IProcessProbe
{
    bool IsAlive(int pid);
    DateTime? StartTimeUtc(int pid);
    string Name(int pid);
}
