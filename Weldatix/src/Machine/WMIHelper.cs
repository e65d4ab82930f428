using System;
using System.Management;
using System.Data;
using log4net;

namespace Weldatix.Machine {
    ////////////////////////////////////////////////////////////
    // class WMIHelper
    ////////////////////////////////////////////////////////////

    ///<summary>
    ///A helper class for creating, killing and shutting down remote machine some windows processes.
    ///
    ///</summary>	
    public class WMIHelper
    {
		/// <summary>
		/// Static logger shared by all instances, named "WMIHelper".
		/// </summary>
		protected static ILog log = LogManager.GetLogger("WMIHelper");
		
		//Constructor
		public WMIHelper(){}

        private void updateStatus(string msg){
        }

        ///<summary>
        ///Protegge un valore da inserire in una stringa WQL delimitata da apici.
        ///</summary>
        private static string escapeWql(string value)
        {
            if (value == null)
                return value;
            // Backslashes are doubled first, so the backslash added before each quote is not
            // doubled again: a'b.exe becomes a\'b.exe. Null passes through unchanged.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        ///<summary>
        ///Ritorna lo spazio libero sulla unita' specificata dal path 
        ///</summary>
        ///<param name="path">path in cui e' contenuto il nopme dell'unita' devi vedere lo spazio libero</param>
        static public long FreeSpace(string path)
        {
            // Only the first character of path is taken as the drive letter, so "D:\data" queries
            // device id "D:". The path must be non-empty and start with the letter.
            string drive = path.Substring(0, 1);
            ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");
            // Get loads the instance's properties. FreeSpace is only filled after this call.
            disk.Get();            
            // Win32_LogicalDisk reports FreeSpace in bytes.
            return Convert.ToInt64(disk["FreeSpace"]);
        }


        ///<summary>
        ///Ritorna il numero di processi attivi con il nome indicato nella macchina locale
        ///</summary>
        ///<param name="processName">il nome del processo</param>
        static public int RunningProcesses(string processName)
        {
            // The name is compared against the whole Win32_Process Name, extension included, e.g.
            // "notepad.exe". Escaping keeps a quote in processName from closing the WQL literal.
            string strQueryProcess = "SELECT Name  FROM Win32_Process where Name='" + escapeWql(processName) + "'";
            SelectQuery processQuery = new SelectQuery(strQueryProcess);
            // \\. is the local machine, so only local processes are counted and no credentials are
            // used.
            ManagementScope managementScope = new ManagementScope(@"\\.\root\CIMV2");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, processQuery);
            ManagementObjectCollection processCollection = searcher.Get();
            
            int processFound = 0;
            // Counting by enumeration. The result is 0 when nothing matches.
            foreach (ManagementObject processManagementObject in processCollection)
            {
                processFound++;
            }
            processCollection.Dispose();
            searcher.Dispose();
            return processFound;
        }
        /// <summary>
        /// Returns one row per local process with columns Name, ProcessId, Caption and Path.
        /// Caption and Path stay DBNull when WMI reports no value, e.g. when a system process's
        /// executable path is not readable.
        /// </summary>
        static public DataTable RunningProcesses()
        {
            string strQueryProcess = "SELECT Name, ProcessId, Caption, ExecutablePath  FROM Win32_Process";
            SelectQuery processQuery = new SelectQuery(strQueryProcess);
            ManagementScope managementScope = new ManagementScope(@"\\.\root\CIMV2");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, processQuery);
            ManagementObjectCollection processCollection = searcher.Get();
            DataTable processTable = new DataTable();
            processTable.Columns.Add("Name", Type.GetType("System.String"));
            processTable.Columns.Add("ProcessId", Type.GetType("System.Int32"));
            processTable.Columns.Add("Caption", Type.GetType("System.String"));
            processTable.Columns.Add("Path", Type.GetType("System.String"));
            DataRow row;
            
            foreach (ManagementObject processManagementObject in processCollection)
            {
                row = processTable.NewRow();
                // Name and ProcessId are read without a null check, so every instance is expected
                // to carry them.
                row["Name"] = processManagementObject["Name"].ToString();
                row["ProcessId"] = Convert.ToInt32(processManagementObject["ProcessId"]);
                if (processManagementObject["Caption"] != null)
                    row["Caption"] = processManagementObject["Caption"].ToString();
                
                if (processManagementObject["ExecutablePath"] != null)
                    row["Path"] = processManagementObject["ExecutablePath"].ToString();
                processTable.Rows.Add(row);
            }
            processCollection.Dispose();
            searcher.Dispose();
            return processTable;
        }

       


        /// <summary>
        /// Runs stringQuery in root\cimv2 on machine.IP, logged in as machine.User with
        /// machine.Password. Connection or query errors surface as exceptions from Get or from
        /// enumeration.
        /// </summary>
        private ManagementObjectCollection getProcessCollection(string stringQuery, RemoteMachine machine)
        {
            ManagementObjectSearcher searcher;
            ManagementObjectCollection col = null;
            ObjectQuery objectQuery;
            
            ConnectionOptions connectionOptions = new ConnectionOptions();
            string IP = "";
            IP = machine.IP;
            connectionOptions.Username = machine.User;
            connectionOptions.Password = machine.Password;
            ManagementScope managementScope = new ManagementScope(@"\\" + IP + @"\root\cimv2", connectionOptions);
            updateStatus("Getting Services Information");
            objectQuery = new ObjectQuery(stringQuery);
            searcher = new ManagementObjectSearcher(managementScope, objectQuery);
            col = searcher.Get();
            updateStatus("Ready");
            return col;

        }


        public void CreateProcess1(string stringCommandLine, RemoteMachine machine, NotifyHandler notify){}
        /// <summary>
        /// Starts stringCommandLine on the remote machine through Win32_Process.Create and polls
        /// for the asynchronous result. It reports notify(true, message) on failure and
        /// notify(false, "") on success. notify may be null.
        /// </summary>
        public void CreateProcess(string stringCommandLine, RemoteMachine machine, NotifyHandler notify)
        {
            ManagementOperationObserver observer = new ManagementOperationObserver();
            MyHandler completionEvent = new MyHandler();
            observer.ObjectReady += new ObjectReadyEventHandler(completionEvent.Done);

            string IP="";
            ConnectionOptions connectionOptions = new ConnectionOptions();
            // Privileges and impersonation let the remote process run with the rights of the given
            // account. Call-level authentication checks each call.
            connectionOptions.EnablePrivileges = true;
            connectionOptions.Authentication = AuthenticationLevel.Call;
            connectionOptions.Impersonation = ImpersonationLevel.Impersonate;

            IP = machine.IP;

            // A blank address is reported through notify before any WMI connection is attempted.
            if (IP.Trim().Length == 0)
            {
                if (notify != null)
                    notify(true, "Must enter machine IP address or name.");
                return;
            }
            connectionOptions.Username = machine.User;
            connectionOptions.Password = machine.Password;
            ManagementScope managementScope = new ManagementScope(@"\\" + IP + @"\root\cimv2",connectionOptions);
            ManagementPath managementPath = new ManagementPath("Win32_Process");
            ManagementClass classInstance = new ManagementClass(managementScope, managementPath, null);
            updateStatus("Create process " + stringCommandLine + ".");

            // These are the Create arguments in parameter order: CommandLine, CurrentDirectory,
            // ProcessStartupInformation, and the out parameter ProcessId.
            object[] theProcessToRun = {stringCommandLine,null,null,0};

            // Passing the observer makes the call asynchronous. completionEvent.Done receives the
            // output object on ObjectReady.
            classInstance.InvokeMethod(observer, "Create", theProcessToRun);

            //Wait for completion
            int timeout = 0;
            // Polls every 500 ms. The timeout branch is taken after 11 sleeps, about 5.5 s.
            while (!completionEvent.IsComplete)
            {
                if (timeout > 10) //5 sec
                {
                    if (notify != null)
                        notify(true,"Create process timed out.Terminate Process Status");
                    return;
                }
                System.Threading.Thread.Sleep(500);
                timeout += 1;
            }
            // The loop ends here only once the call has completed.
            if (completionEvent.IsComplete)
            {
                //Finally, check if all OK with returnValue property
                if (completionEvent.ReturnObject.Properties["returnValue"].Value.ToString() == "0")
                {
                    if (notify != null)
                        notify(false, "");
                }
                else
                {
                    if (notify != null)
                        notify(true,"Error creating new process. Create New Process");
                }
            }

        }
        /// <summary>
        /// Terminates every remote process whose Name equals ProcessName. All Terminate calls share
        /// one observer and one completionEvent.
        /// </summary>
        public void KillProces(string ProcessName, RemoteMachine machine, NotifyHandler notify)
        {
            ManagementObjectCollection procCol;
            ManagementOperationObserver observer = new ManagementOperationObserver();
            MyHandler completionEvent = new MyHandler();
            observer.ObjectReady += new ObjectReadyEventHandler(completionEvent.Done);
            // The escaped name cannot break out of the quoted WQL literal.
            procCol = getProcessCollection("Select * from Win32_Process Where Name = '" + escapeWql(ProcessName) + "'", machine);
            // A name that matches no process has nothing to terminate.
            if (procCol == null || procCol.Count == 0)
            {
                if (notify != null)
                    notify(true, "no process present");
                return;
            }
            updateStatus("Invoking terminate process");
            foreach (ManagementObject proc in procCol)
            {
                proc.InvokeMethod(observer, "Terminate", null);
            }

            //Wait for completion
            int timeout = 0;
            while (!completionEvent.IsComplete)
            {
                // Here the loop gives up when the counter reaches 10, after 10 sleeps, about 5 s.
                if (timeout == 10)
                {
                    if (notify != null)
                        notify(true, "Terminate process timed out. Terminate Process Status");
                    return;
                }
                System.Threading.Thread.Sleep(500);
                timeout += 1;            
            }
            // The loop ends here only once the call has completed.
            if (completionEvent.IsComplete)
            {
                //Finally, check if all OK with returnValue property
                if (completionEvent.ReturnObject.Properties["returnValue"].Value.ToString() == "0")
                {
                    if (notify != null)
                        notify(false, "");
                }
                else
                {
                    if (notify != null)
                        notify(true,"Error terminating process. Terminate Process");

                }
            }
        }
        /// <summary>
        /// Invokes Win32Shutdown on each Win32_OperatingSystem instance of the remote machine. This
        /// method does not call notify, so errors surface only as exceptions.
        /// </summary>
        public void Shutdown(RemoteMachine machine, NotifyHandler notify)
        {
            ManagementOperationObserver observer = new ManagementOperationObserver();
            MyHandler completionEvent = new MyHandler();
            observer.ObjectReady += new ObjectReadyEventHandler(completionEvent.Done);
            string IP = "";
            ConnectionOptions connectionOptions = new ConnectionOptions();
            IP = machine.IP;
            connectionOptions.Username = machine.User;
            connectionOptions.Password = machine.Password;
            ManagementScope managementScope = new ManagementScope(@"\\" + IP + @"\root\cimv2", connectionOptions);
            // Win32Shutdown is refused unless privileges are enabled on the connection. The
            // setting must come before Get, which opens the connection.
            managementScope.Options.EnablePrivileges = true;
            ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);
            ManagementObjectCollection os = searcher.Get();

            foreach (ManagementObject osin in os)
            {
                // Win32Shutdown arguments in order: Flags (1 shuts down, 2 would reboot) and Reserved.
                String[] arglist = { "1", "0" };
                osin.InvokeMethod("Win32Shutdown", arglist);
            }
        }
    }
}
