// Stand-in for Windows' WMI (System.Management), compiled into the downloader: answers
// "select * from <class>" for the classes SystemInfo asks for, from this machine.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property name the object lacks gives null here, whereas WMI's indexer throws
                // ManagementException for it.
                properties.TryGetValue(propertyName, out value);
                return value;
            }
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            // Only the bare "select * from Class" form is recognised. A property list or a WHERE
            // clause leaves the class name empty, so Get throws, whereas WMI runs such WQL.
            className = Regex.Match(queryString, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public IEnumerable<ManagementObject> Get()
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem":
                    return new[] { OperatingSystem() };
                case "win32_processor":
                    return new[] { Processor() };
                case "win32_videocontroller":
                    // No display adapter is known here.
                    return new ManagementObject[0];
                default:
                    throw new ManagementException("Invalid class " + className);
            }
        }

        static ManagementObject OperatingSystem()
        {
            string caption = Environment.OSVersion.ToString();
            if (File.Exists("/etc/os-release"))
            {
                caption = File.ReadAllLines("/etc/os-release").Where(line => line.StartsWith("PRETTY_NAME="))
                    .Select(line => line.Substring("PRETTY_NAME=".Length).Trim('"')).DefaultIfEmpty(caption).First();
            }
            return new ManagementObject(new Dictionary<string, object>
            {
                { "Caption", caption },
                { "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit" }
            });
        }

        static ManagementObject Processor()
        {
            // The first value of each field of /proc/cpuinfo, for the first processor.
            var cpuinfo = new Dictionary<string, string>();
            if (File.Exists("/proc/cpuinfo"))
            {
                foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && !cpuinfo.ContainsKey(line.Substring(0, colon).Trim()))
                    {
                        cpuinfo[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }
            }
            // NumberOfCores here is Environment.ProcessorCount, the logical processor count,
            // whereas WMI reports physical cores per processor.
            var properties = new Dictionary<string, object> { { "NumberOfCores", Environment.ProcessorCount } };
            string value;
            if (cpuinfo.TryGetValue("model name", out value))
            {
                properties["Caption"] = value;
                properties["Name"] = value;
            }
            if (cpuinfo.TryGetValue("vendor_id", out value))
            {
                properties["Manufacturer"] = value;
            }
            cpuinfo.TryGetValue("flags", out value);
            properties["VirtualizationFirmwareEnabled"] = (value ?? "").Split(' ').Any(flag => flag == "vmx" || flag == "svm");
            return new ManagementObject(properties);
        }
    }
}
