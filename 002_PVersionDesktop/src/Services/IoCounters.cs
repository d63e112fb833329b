using System.Runtime.InteropServices;

namespace PVersion.Desktop.Services;

/// <summary>Windows' IO_COUNTERS for a process, filled by GetProcessIoCounters.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IoCounters
{
    public ulong ReadOperations;
    public ulong WriteOperations;
    public ulong OtherOperations;
    public ulong ReadBytes;
    public ulong WriteBytes;
    public ulong OtherBytes;
}
