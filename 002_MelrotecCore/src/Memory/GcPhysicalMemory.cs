using System;

namespace Melrotec.Core.Memory;

/// <summary>
/// Источник объёма ОЗУ машины. Берёт <c>TotalAvailableMemoryBytes</c> из сведений GC.
/// Если значение не положительное, объём считается неизвестным (<c>null</c>).
/// </summary>
public sealed class GcPhysicalMemory : IPhysicalMemory
{
    /// <summary>Общий экземпляр.</summary>
    public static GcPhysicalMemory Instance { get; } = new();

    public ulong? TotalBytes()
    {
        long v = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Zero or negative counts as unknown, so callers get null and never a zero size.
        return v > 0 ? (ulong?)v : null;
    }
}
