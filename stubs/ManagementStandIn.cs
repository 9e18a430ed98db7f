// Stand-in for WMI (System.Management) on machines that lack it: only the members that the
// programs call. Adapters come from /sys/class/net, processes from /proc, and device arrival
// and removal from nodes appearing in and leaving /dev.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly string _Name;
        private readonly object _Value;

        internal ManagementObject(string name, object value)
        {
            _Name = name;
            _Value = value;
        }

        public object this[string propertyName]
        {
            get { return propertyName.Equals(_Name, StringComparison.OrdinalIgnoreCase) ? _Value : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _Objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _Query;

        public ManagementObjectSearcher(string queryString)
        {
            _Query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();

            if (Regex.IsMatch(_Query, @"\bFROM\s+Win32_NetworkAdapterConfiguration\b", RegexOptions.IgnoreCase))
            {
                foreach (string adapter in Directory.GetDirectories("/sys/class/net"))
                {
                    string address = Path.Combine(adapter, "address");
                    objects.Add(new ManagementObject("MACAddress", File.Exists(address) ? File.ReadAllText(address).Trim().ToUpper() : null));
                }
            }
            else if (Regex.IsMatch(_Query, @"\bFROM\s+Win32_Process\b", RegexOptions.IgnoreCase))
            {
                Match name = Regex.Match(_Query, @"\bName\s*=\s*'((?:[^'\\]|\\.)*)'", RegexOptions.IgnoreCase);
                string wanted = Regex.Replace(name.Groups[1].Value, @"\\(.)", "$1");

                foreach (string process in Directory.GetDirectories("/proc"))
                {
                    int processId;
                    if (!int.TryParse(Path.GetFileName(process), out processId))
                        continue;

                    string file = ProgramFile(process);
                    if (file != null && file.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                        objects.Add(new ManagementObject("ProcessId", (uint)processId));
                }
            }

            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// The program file's name; for a Mono process, the last .exe on its command line.
        /// </summary>
        private static string ProgramFile(string process)
        {
            string[] args;
            try
            {
                args = File.ReadAllText(Path.Combine(process, "cmdline")).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            if (args.Length == 0)
                return null;

            string file = Path.GetFileName(args[0]);
            if (file.StartsWith("mono", StringComparison.Ordinal))
            {
                for (int i = args.Length - 1; i > 0; i--)
                {
                    if (args[i].EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileName(args[i]);
                }
            }

            return file;
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; private set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Win32_DeviceChangeEvent: EventType 2 when a node appears under /dev, 3 when one goes.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private FileSystemWatcher _Watcher;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            Match eventType = Regex.Match(Query.QueryString, @"\bFROM\s+Win32_DeviceChangeEvent\s+WHERE\s+EventType\s*=\s*(\d+)", RegexOptions.IgnoreCase);

            _Watcher = new FileSystemWatcher("/dev");
            if (eventType.Groups[1].Value == "2")
                _Watcher.Created += OnDeviceChanged;
            else if (eventType.Groups[1].Value == "3")
                _Watcher.Deleted += OnDeviceChanged;
            _Watcher.EnableRaisingEvents = true;
        }

        private void OnDeviceChanged(object sender, FileSystemEventArgs e)
        {
            EventArrivedEventHandler handler = EventArrived;
            if (handler != null)
                handler(this, new EventArrivedEventArgs());
        }

        public void Stop()
        {
            if (_Watcher != null)
                _Watcher.EnableRaisingEvents = false;
        }

        public void Dispose()
        {
            if (_Watcher != null)
                _Watcher.Dispose();
        }
    }
}
