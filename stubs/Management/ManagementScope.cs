// Stand-in for WMI (System.Management): scopes, connection options, queries and the asynchronous
// observer. A scope reaches only this machine; any other host fails as an unreachable WMI server.
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Call = 3
    }

    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool EnablePrivileges { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        string path;

        public ManagementScope()
            : this(@"\\.\root\cimv2")
        {
        }

        public ManagementScope(string path)
            : this(path, new ConnectionOptions())
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
            Options = options;
        }

        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// Succeeds for this machine (".", localhost, its name or one of its addresses) and throws
        /// as an unreachable WMI server does for any other host.
        /// </summary>
        internal void Connect()
        {
            string host = Regex.Match(path, @"^\\\\([^\\]+)\\").Groups[1].Value.Trim().ToLowerInvariant();
            // Options are never read, so a user name and password pass for this machine too, while
            // real WMI refuses credentials on a local connection.
            if (host == "" || host == "." || host == "localhost" || host == Dns.GetHostName().ToLowerInvariant())
                return;
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                if (IPAddress.IsLoopback(address))
                    return;
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation uip in adapter.GetIPProperties().UnicastAddresses)
                        if (uip.Address.Equals(address))
                            return;
            }
            throw new COMException("The RPC server is unavailable. (" + host + ")");
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query)
            : base(query)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        ManagementScope scope;
        ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Runs "SELECT ... FROM class" with an optional "WHERE property = 'value'" (quotes
        /// escaped with a backslash); values compare without regard to case, as in WQL.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            scope.Connect();
            Match m = Regex.Match(query.QueryString, @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new ManagementException("Invalid query");
            string value = Regex.Replace(m.Groups[3].Value, @"\\(.)", "$1");
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (ManagementObject instance in Win32Provider.Instances(m.Groups[1].Value))
                if (!m.Groups[2].Success || string.Equals(Convert.ToString(instance[m.Groups[2].Value]), value, StringComparison.OrdinalIgnoreCase))
                    result.Add(instance);
            return result;
        }

        public void Dispose()
        {
        }
    }

    public class ObjectReadyEventArgs : EventArgs
    {
        public ObjectReadyEventArgs(ManagementBaseObject newObject)
        {
            NewObject = newObject;
        }

        public ManagementBaseObject NewObject { get; private set; }
    }

    public delegate void ObjectReadyEventHandler(object sender, ObjectReadyEventArgs e);

    public class ManagementOperationObserver
    {
        public event ObjectReadyEventHandler ObjectReady;

        internal void FireObjectReady(object sender, ManagementBaseObject result)
        {
            if (ObjectReady != null)
                ObjectReady(sender, new ObjectReadyEventArgs(result));
        }
    }
}
