using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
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
            // A new monitor already measures NetUsage.
            Assert.True(monitor.HashMonitorMask(SystemMonitorMisureMask.NetUsage));
            Assert.Equal(monitor.MisureCount, monitor.GetCurrentData().Length);
            monitor.ClearAllMonitorMask();
            Assert.Equal(0, monitor.MisureCount);
            monitor.SetMonitorMask(SystemMonitorMisureMask.CpuPercent | SystemMonitorMisureMask.DiskUsage);
            // CpuPercent gives one measure per CPU and DiskUsage gives one, so cpus + 1.
            Assert.Equal(cpus + 1, monitor.MisureCount);
            monitor.ClearMonitorMask(SystemMonitorMisureMask.CpuPercent);
            Assert.False(monitor.HashMonitorMask(SystemMonitorMisureMask.CpuPercent));
            monitor.SetMonitorMask(SystemMonitorMisureMask.MemoryUsage);
            Assert.Equal(2, monitor.GetCurrentData().Length);

            monitor.SetMonitorMask(SystemMonitorMisureMask.CpuPercent);
            ManualResetEvent ticked = new ManualResetEvent(false);
            monitor.Update += (s, e) => ticked.Set();
            monitor.UpdateTime = 100;
            // Nothing ticks before Start, even with a 100 ms period.
            Assert.False(ticked.WaitOne(300));
            monitor.Start();
            Assert.True(ticked.WaitOne(5000));
            Assert.True(monitor.IsRunning);
            monitor.Stop();
            // CpuUsage holds one value per CPU, each a percentage from 0 to 100.
            Assert.Equal(cpus, monitor.CpuUsage.Length);
            foreach (decimal usage in monitor.CpuUsage)
                Assert.InRange(usage, 0m, 100m);
        }

        [Fact]
        public void ThreadMonitorListsEveryProcessItCanFind()
        {
            int pid = Process.GetCurrentProcess().Id;
            Assert.StartsWith("process: ", ThreadMonitor.GetWorikingThreads(pid));
            Assert.Contains(" id: " + pid + "\n", ThreadMonitor.GetAllWorikingThreads());
            // These calls are only checked not to throw.
            ThreadMonitor.ListAllWorikingThreads();
            new ThreadMonitor(1).ListWorikingThreads();
        }

        [Fact]
        public void GetMACForIpFindsTheAdapterOfAnAddress()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation uip in adapter.GetIPProperties().UnicastAddresses)
                    if (uip.Address.AddressFamily == AddressFamily.InterNetwork)
                        Assert.Equal(adapter.GetPhysicalAddress().ToString(), SystemInfo.GetMACForIp(uip.Address.ToString()));
            // No adapter holds an address from a range reserved for documentation, so it gives an
            // empty string.
            Assert.Equal("", SystemInfo.GetMACForIp("203.0.113.77"));
        }

        [Fact]
        public void SystemInfoReadsThisMachinesCpusAndMemory()
        {
            SystemInfo info = new SystemInfo();
            string cpuinfo = File.ReadAllText("/proc/cpuinfo");
            Assert.Equal(Regex.Matches(cpuinfo, @"^processor\s*:", RegexOptions.Multiline).Count, info.GetCPUInfo.Count);
            Match model = Regex.Match(cpuinfo, @"^model name\s*:\s*(.*)$", RegexOptions.Multiline);
            if (model.Success)
                Assert.Equal(model.Groups[1].Value.Trim(), info.GetCPUInfo[0].CpuName);
            ulong kb = ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value);
            // Memory is in KB, as MemTotal is.
            Assert.Equal(kb, info.Memory);
            Assert.StartsWith("Cpu Number: " + info.GetCPUInfo.Count + ", ", info.ToString());
            Assert.EndsWith("Memory: " + kb + " KB", info.ToString());
        }

        [Fact]
        public void WMIHelperWorksOnThisMachine()
        {
            long free = new DriveInfo("/").TotalFreeSpace;
            // Free space moves between the two reads, so 64 << 20 bytes (67,108,864) either way is
            // allowed. Only the drive part of the path counts.
            Assert.InRange(WMIHelper.FreeSpace("C:\\data"), free - (64 << 20), free + (64 << 20));

            string name = "wdx" + new Random().Next(100000, 999999);
            string program = Path.Combine(Path.GetTempPath(), name);
            // A copy of sleep under a random name makes its process the only one with that name.
            File.Copy("/bin/sleep", program, true);
            Process started = Process.Start(program, "60");
            List<string> notes = new List<string>();
            NotifyHandler notify = (error, message) => notes.Add(error + ":" + message);
            RemoteMachine local = new RemoteMachine("127.0.0.1", "user", "pass");
            WMIHelper helper = new WMIHelper();
            try
            {
                Assert.Equal(1, WMIHelper.RunningProcesses(name));
                DataTable table = WMIHelper.RunningProcesses();
                Assert.Equal(new[] { "Name", "ProcessId", "Caption", "Path" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(name, table.Select("ProcessId = " + started.Id)[0]["Name"]);

                helper.KillProces(name, local, notify);
                Assert.True(started.WaitForExit(5000));
                Assert.Equal(0, WMIHelper.RunningProcesses(name));

                string mark = program + ".mark";
                helper.CreateProcess("touch " + mark, local, notify);
                helper.CreateProcess("/no/such/program", local, notify);
                helper.CreateProcess("touch x", new RemoteMachine(" ", null, null), notify);
                // The first note comes from KillProces. The missing program gives the error note,
                // and a host of only a space gets its own message.
                Assert.Equal(new[] { "False:", "False:", "True:Error creating new process. Create New Process",
                    "True:Must enter machine IP address or name." }, notes);
                // The process runs on its own, so the test polls for up to 5 seconds.
                for (int i = 0; i < 50 && !File.Exists(mark); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(mark));
                File.Delete(mark);

                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                // The shutdown only writes a line to the console, so output is captured to check
                // the flags.
                Console.SetOut(output);
                try
                {
                    helper.Shutdown(new RemoteMachine("localhost", null, null), notify);
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains("Win32Shutdown asked with flags 1", output.ToString());
            }
            finally
            {
                // The sleeper is killed here in case an assert failed before KillProces ran.
                if (!started.HasExited)
                    started.Kill();
                File.Delete(program);
            }
        }
    }
}
