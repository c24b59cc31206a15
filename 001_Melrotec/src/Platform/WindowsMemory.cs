using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Melrotec.Core.Memory;

namespace Melrotec.Platform;

/// <summary>The machine's physical memory on Windows (GlobalMemoryStatusEx).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMemory : IPhysicalMemory
{
    public ulong? TotalBytes()
    {
        // GlobalMemoryStatusEx needs Length set to the struct's size before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // A failed call or a total of zero gives null rather than 0.
        return GlobalMemoryStatusEx(ref status) && status.TotalPhys > 0 ? status.TotalPhys : null;
    }

    /// <summary>
    /// Field order and widths must match MEMORYSTATUSEX exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
