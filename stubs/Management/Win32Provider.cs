// Stand-in for WMI (System.Management): answers the Win32 classes and methods that the library
// uses from this machine's own state (/proc, /sys, the network adapters, the running processes).
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
    static class Win32Provider
    {
        public static List<ManagementObject> Instances(string className)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            switch (className.ToLowerInvariant())
            {
                case "win32_processor":
                    string[] blocks = Regex.Split(File.ReadAllText("/proc/cpuinfo").Trim(), @"\n\s*\n");
                    for (int i = 0; i < blocks.Length; i++)
                    {
                        string name = CpuInfoField(blocks[i], "model name") ?? CpuInfoField(blocks[i], "Processor") ?? CpuInfoField(blocks[i], "CPU part");
                        string mhz = CpuInfoField(blocks[i], "cpu MHz");
                        string khzFile = "/sys/devices/system/cpu/cpu" + i + "/cpufreq/cpuinfo_max_freq";
                        if (mhz == null && File.Exists(khzFile))
                            mhz = (long.Parse(File.ReadAllText(khzFile).Trim()) / 1000).ToString();
                        ManagementObject cpu = new ManagementObject(className);
                        cpu["DeviceID"] = "CPU" + i;
                        cpu["Name"] = name;
                        cpu["CurrentClockSpeed"] = mhz == null ? (uint?)null : (uint)Math.Round(double.Parse(mhz, Globalization.CultureInfo.InvariantCulture));
                        list.Add(cpu);
                    }
                    break;
                case "win32_logicalmemoryconfiguration":
                    ManagementObject memory = new ManagementObject(className);
                    memory["TotalPhysicalMemory"] = uint.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value);
                    list.Add(memory);
                    break;
                case "win32_networkadapterconfiguration":
                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                            continue;
                        ManagementObject config = new ManagementObject(className);
                        string mac = adapter.GetPhysicalAddress().ToString();
                        config["Description"] = adapter.Description;
                        config["IPEnabled"] = adapter.GetIPProperties().UnicastAddresses.Count > 0;
                        config["MacAddress"] = mac == "" ? null : Regex.Replace(mac, "(..)(?!$)", "$1:");
                        list.Add(config);
                    }
                    break;
                case "win32_logicaldisk":
                    // Drive C: stands for the root file system; no other drive letter exists here.
                    ManagementObject disk = new ManagementObject(className);
                    disk["DeviceID"] = "C:";
                    disk["FreeSpace"] = (ulong)new DriveInfo("/").TotalFreeSpace;
                    list.Add(disk);
                    break;
                case "win32_process":
                    foreach (Process process in Process.GetProcesses())
                    {
                        ManagementObject p = new ManagementObject(className);
                        p["Name"] = p["Caption"] = process.ProcessName;
                        p["ProcessId"] = (uint)process.Id;
                        p["ExecutablePath"] = null;
                        try
                        {
                            if (Path.IsPathRooted(process.MainModule.FileName))
                                p["ExecutablePath"] = process.MainModule.FileName;
                        }
                        catch (Exception)
                        {
                        }
                        list.Add(p);
                    }
                    break;
                case "win32_operatingsystem":
                    ManagementObject os = new ManagementObject(className);
                    os["Name"] = Environment.OSVersion.VersionString;
                    list.Add(os);
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }
            return list;
        }

        static string CpuInfoField(string block, string field)
        {
            Match m = Regex.Match(block, "^" + field + @"\s*:\s*(.*)$", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>Runs a method and returns its output object, whose ReturnValue is 0 on success.</summary>
        public static ManagementBaseObject Invoke(ManagementObject target, string methodName, object[] args)
        {
            ManagementBaseObject result = new ManagementBaseObject("__PARAMETERS");
            uint returnValue = 0;
            switch (target.ClassName.ToLowerInvariant() + "." + methodName.ToLowerInvariant())
            {
                case "win32_process.create":
                    Match command = Regex.Match(Convert.ToString(args[0]).Trim(), "^(?:\"([^\"]*)\"|(\\S+))\\s*(.*)$");
                    try
                    {
                        ProcessStartInfo info = new ProcessStartInfo(command.Groups[1].Value + command.Groups[2].Value, command.Groups[3].Value);
                        info.UseShellExecute = false;
                        if (args.Length > 1 && args[1] != null)
                            info.WorkingDirectory = (string)args[1];
                        result["ProcessId"] = (uint)Process.Start(info).Id;
                    }
                    catch (Win32Exception)
                    {
                        // Any failure to start gives 9 here. The real Create keeps 9 for a path
                        // not found and has other codes for other failures.
                        returnValue = 9;
                    }
                    break;
                case "win32_process.terminate":
                    try
                    {
                        Process.GetProcessById(Convert.ToInt32(target["ProcessId"])).Kill();
                    }
                    catch (Exception)
                    {
                        // Any failure gives 2 here, even a process that has already exited. The
                        // real Terminate gives 2 only for access denied.
                        returnValue = 2;
                    }
                    break;
                case "win32_operatingsystem.win32shutdown":
                    // The stand-in does not stop this machine: it says what it was asked.
                    Console.WriteLine("WMI stand-in: Win32Shutdown asked with flags " + args[0] + " (reserved " + args[1] + "); this machine keeps running.");
                    break;
                default:
                    throw new ManagementException("Invalid method");
            }
            result["ReturnValue"] = returnValue;
            return result;
        }
    }
}
