using System;
using System.Collections.Generic;

namespace Weldatix.Machine
{
	/// <summary>
	/// Descrive un processore: nome e frequenza (MHz)
	/// </summary>
    [Serializable]
    public class CPUInfo
    {
        private string cpuName;
        private string cpuClock;

        public CPUInfo(string cpuName, string cpuClock)
        {
            this.cpuName = cpuName;
            this.cpuClock = cpuClock;
        }

        public string CpuName
        {
            get { return cpuName; }
        }

        public string CpuClock
        {
            get { return cpuClock; }
        }
    }

	/// <summary>
	/// Lista dei processori della macchina
	/// </summary>
    [Serializable]
    public class CPUInfoCollection : List<CPUInfo>
    {
    }
}
