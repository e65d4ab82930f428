using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using Weldatix.Machine;

namespace Weldatix.Tests
{
    public class MachineTests
    {
        [Fact]
        public void SystemMonitorCountsMaskedMisuresAndTicks()
        {
            int cpus = Environment.ProcessorCount;
            SystemMonitor monitor = new SystemMonitor(cpus);
            Assert.True(monitor.HashMonitorMask(SystemMonitorMisureMask.NetUsage));
            Assert.Equal(monitor.MisureCount, monitor.GetCurrentData().Length);
            monitor.ClearAllMonitorMask();
            Assert.Equal(0, monitor.MisureCount);
            monitor.SetMonitorMask(SystemMonitorMisureMask.CpuPercent | SystemMonitorMisureMask.DiskUsage);
            Assert.Equal(cpus + 1, monitor.MisureCount);
            monitor.ClearMonitorMask(SystemMonitorMisureMask.CpuPercent);
            Assert.False(monitor.HashMonitorMask(SystemMonitorMisureMask.CpuPercent));
            monitor.SetMonitorMask(SystemMonitorMisureMask.MemoryUsage);
            Assert.Equal(2, monitor.GetCurrentData().Length);

            monitor.SetMonitorMask(SystemMonitorMisureMask.CpuPercent);
            ManualResetEvent ticked = new ManualResetEvent(false);
            monitor.Update += (s, e) => ticked.Set();
            monitor.UpdateTime = 100;
            Assert.False(ticked.WaitOne(300));
            monitor.Start();
            Assert.True(ticked.WaitOne(5000));
            Assert.True(monitor.IsRunning);
            monitor.Stop();
            Assert.Equal(cpus, monitor.CpuUsage.Length);
            foreach (decimal usage in monitor.CpuUsage)
                Assert.InRange(usage, 0m, 100m);
        }

        [Fact]
        public void GetMACForIpFindsTheAdapterOfAnAddress()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation uip in adapter.GetIPProperties().UnicastAddresses)
                    if (uip.Address.AddressFamily == AddressFamily.InterNetwork)
                        Assert.Equal(adapter.GetPhysicalAddress().ToString(), SystemInfo.GetMACForIp(uip.Address.ToString()));
            Assert.Equal("", SystemInfo.GetMACForIp("203.0.113.77"));
        }
    }
}
