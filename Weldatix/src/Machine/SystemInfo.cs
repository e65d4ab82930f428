/*
 * Takes a one-time snapshot of the machine's processors and memory through WMI, and offers a
 * static lookup of the hardware address bound to an IP. The constructor reads memory first and
 * then the CPU list. Both readers log their errors and swallow them, so a failure leaves memory at
 * zero and the CPU list partly filled. The MAC lookup walks the .NET network interfaces and falls
 * back to a WMI adapter query when reading one of them throws.
 */
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Threading;
using System.Globalization;
using System.Management;

using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using log4net.Core;
using log4net.Layout;


namespace Weldatix.Machine
{
	/// <summary>
	/// Descrive la configurazione di sistema
	/// </summary>
    [Serializable]
    public class SystemInfo
    {
        /// <summary>
        /// A single static logger shared by the instance readers and the static MAC methods; each
        /// catch writes the full exception text here.
        /// </summary>
        private static ILog log = LogManager.GetLogger("SystemInfo");

		private ulong memory;
		private CPUInfoCollection cpuList;

        /// <summary>
        /// Restituisce le info sui processori presenti nella macchina
        /// </summary>
        public CPUInfoCollection GetCPUInfo
		{
            get { return cpuList; }
		}

        /// <summary>
        /// Restituisce la memoria del sistema
        /// </summary>
        public ulong Memory
        {
            get { return memory; }
        }

		/// <summary>
		/// Class constructor
		/// </summary>
		public SystemInfo()
		{
            lock (this)
            {
                //Prepare the data
                GetMemory();
                GetCPU();
            }
		}

        /// <summary>
        /// Returns the separator-free hex form of the first matching adapter's physical address, or
        /// an empty string when no unicast address text equals ip exactly.
        /// </summary>
        public static string GetMACForIp(string ip)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    String description = adapter.Description;

                    foreach (UnicastIPAddressInformation uip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (uip.Address.ToString() == ip)
                            return adapter.GetPhysicalAddress().ToString();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.ToString());
                    // One failing adapter abandons the whole scan; the fallback returns the MACs
                    // of every IP-enabled adapter, not only the one bound to ip.
                    return GetMac_oldVersion();
                }
            }

            return "";
        }

        private static string GetMac_oldVersion()
        {
            try
            {
                // The caller's culture is saved here so it can be put back after the WMI query.
                CultureInfo ci = Thread.CurrentThread.CurrentCulture;
                string text = "";

                // ENU format IP addresses
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
                ArrayList arrList = new ArrayList();

                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    try
                    {
                        // The cast throws if the property is null; the inner catch logs that and
                        // moves on to the next adapter.
                        if ((bool)mo["IPEnabled"] == true)
                        {
                            // Addresses are joined with single spaces, so two enabled adapters
                            // give "first second".
                            if (text != "")
                                text += " ";

                            text += mo["MacAddress"].ToString();
                        }

                        mo.Dispose();
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString());
                    }

                }
                Thread.CurrentThread.CurrentCulture = ci;

                return text;
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
                return "";
            }
        }
		/// <summary>
		/// Get CPU information
		/// </summary>
		private void GetCPU()
		{
            try
            {
                ManagementPath mp = new ManagementPath();
                mp.RelativePath = "Win32_Processor";
                ManagementClass mc = new ManagementClass(mp, null);
                // The list is created before enumeration, so an exception partway through leaves
                // it holding the processors read so far.
                cpuList = new CPUInfoCollection();
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject m in moc)
                {
                    // Adds one entry per Win32_Processor instance, with its name and current clock
                    // speed trimmed as strings.
                    cpuList.Add(new CPUInfo(m["Name"].ToString().Trim(), m["CurrentClockSpeed"].ToString().Trim()));
                }

                moc.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
		}

		/// <summary>
		/// Get OS Memory
		/// </summary>
		private void GetMemory()
		{
            try
            {
                ManagementPath mp = new ManagementPath();
                mp.RelativePath = "Win32_LogicalMemoryConfiguration";
                ManagementClass mc = new ManagementClass(mp, null);
                memory = 0;

                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject m in moc)
                {
                    // Sums the value over every returned instance; for example, instances
                    // reporting 1024 and 2048 give 3072.
                    memory += Convert.ToUInt64(m.Properties["TotalPhysicalMemory"].Value.ToString());
                }

                moc.Dispose();

                return;
            }
            catch (Exception ex)
            {
                // A failed read is logged and leaves zero, which no real reading gives.
                log.Error(ex.ToString());
                memory = 0;
            }
		}

        public override string ToString()
        {
            string s = "";
            // With two processors this builds "Cpu Number: 2, name clock, name clock, Memory: 3072
            // KB", and each CPU entry keeps its trailing comma.
            s += "Cpu Number: " + cpuList.Count + ", ";

            foreach(CPUInfo cpu in cpuList)
                s += cpu.CpuName + " " + cpu.CpuClock + ", ";

            s += "Memory: " + memory + " KB";

            return s;
        }
	}
}
