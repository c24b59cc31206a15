/*
 * Total physical memory in bytes, or null when it is unknown.
 */
namespace Melrotec.Core.Memory;

public interface IPhysicalMemory
{
    ulong? TotalBytes();
}
