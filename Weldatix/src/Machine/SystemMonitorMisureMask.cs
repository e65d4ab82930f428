using System;

namespace Weldatix.Machine
{
    /// <summary>
    /// Misure del SystemMonitor; ogni misura e' un bit dentro 0xFF
    /// </summary>
    [Flags]
    public enum SystemMonitorMisureMask
    {
        CpuPercent = 0x01,
        MemoryUsage = 0x02,
        DiskUsage = 0x04,
        NetUsage = 0x08
    }
}
