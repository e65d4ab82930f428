// Stand-in for WMI (System.Management): the object model that the library calls. Instances come
// from this machine's own state through Win32Provider; no other machine is reached.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// A WMI object: its class name and its properties, whose names match without regard to case.
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        public ManagementBaseObject(string className)
        {
            ClassName = className;
            Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        }

        public string ClassName { get; private set; }

        public Dictionary<string, PropertyData> Properties { get; private set; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            internal set { Properties[propertyName] = new PropertyData { Value = value }; }
        }

        public void Dispose()
        {
        }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath()
        {
        }

        public ManagementPath(string path)
        {
            RelativePath = path;
        }

        /// <summary>A class name, or class.key="value" for one instance.</summary>
        public string RelativePath { get; set; }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        protected ManagementScope scope;
        string key;
        string keyValue;

        /// <summary>An instance path such as win32_logicaldisk.deviceid="C:".</summary>
        public ManagementObject(string path)
            : this(new ManagementScope(), new ManagementPath(path))
        {
        }

        protected ManagementObject(ManagementScope scope, ManagementPath path)
            : base(Regex.Match(path.RelativePath ?? "", @"^[^.]*").Value)
        {
            this.scope = scope ?? new ManagementScope();
            Match m = Regex.Match(path.RelativePath ?? "", "^[^.]*\\.(\\w+)=\"?([^\"]*)\"?$");
            key = m.Groups[1].Value;
            keyValue = m.Groups[2].Value;
        }

        /// <summary>Loads the properties of the instance the path names; a missing one is "Not found".</summary>
        public void Get()
        {
            scope.Connect();
            foreach (ManagementObject instance in Win32Provider.Instances(ClassName))
            {
                if (string.Equals(Convert.ToString(instance[key]), keyValue, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (KeyValuePair<string, PropertyData> p in instance.Properties)
                        Properties[p.Key] = p.Value;
                    return;
                }
            }
            throw new ManagementException("Not found");
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            scope.Connect();
            return Win32Provider.Invoke(this, methodName, args)["ReturnValue"];
        }

        /// <summary>Runs the method and hands its output object to the observer's ObjectReady.</summary>
        public void InvokeMethod(ManagementOperationObserver watcher, string methodName, object[] args)
        {
            scope.Connect();
            watcher.FireObjectReady(this, Win32Provider.Invoke(this, methodName, args));
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
            : this(null, new ManagementPath(path), null)
        {
        }

        public ManagementClass(ManagementPath path, ObjectGetOptions options)
            : this(null, path, options)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(scope, path)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            scope.Connect();
            ManagementObjectCollection instances = new ManagementObjectCollection();
            instances.AddRange(Win32Provider.Instances(ClassName));
            return instances;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
