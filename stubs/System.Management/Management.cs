// Stand-in for WMI (System.Management), which Windows serves and Mono does not implement.
// It knows one class, Win32_PerfFormattedData_PerfOS_Memory, with one instance whose
// AvailableMBytes is MemAvailable of /proc/meminfo in megabytes; the environment variable
// WMI_MEMINFO points it at another file of that format. A failure to read throws, as WMI does.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (path != "Win32_PerfFormattedData_PerfOS_Memory")
                throw new NotSupportedException("The WMI stand-in has no class " + path);
            string file = Environment.GetEnvironmentVariable("WMI_MEMINFO") ?? "/proc/meminfo";
            string line = File.ReadLines(file).First(l => l.StartsWith("MemAvailable:"));
            long kB = long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            ManagementObject memory = new ManagementObject();
            memory.Properties["AvailableMBytes"] = new PropertyData(kB / 1024);
            return new ManagementObjectCollection(memory);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementObject[] objects;

        internal ManagementObjectCollection(params ManagementObject[] objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    public class PropertyData
    {
        public object Value { get; }

        internal PropertyData(object value)
        {
            Value = value;
        }
    }
}
