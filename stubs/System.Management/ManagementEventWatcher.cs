// Stand-in for WMI's process trace events (Win32_ProcessStartTrace, Win32_ProcessStopTrace), which Mono does not have:
// the watcher follows this machine's processes through /proc.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.Management
{
    /// <summary>
    /// Watches this machine's processes instead of querying WMI. Start takes a snapshot of pid to
    /// executable file name. A background thread then compares a new snapshot with the last one
    /// every 200 ms and raises EventArrived for each process that differs. A process that starts
    /// and ends between two snapshots raises nothing.
    /// </summary>
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; private set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public class ManagementEventWatcher
    {
        private readonly bool stopTrace;
        private Thread thread;
        private volatile bool watching;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            // Only this substring of the query is checked, so any other query, even one for an
            // unrelated class, gives start events. The real class sends the WQL query to WMI.
            stopTrace = query.QueryString.IndexOf("Win32_ProcessStopTrace", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public void Start()
        {
            var known = Snapshot();
            watching = true;
            thread = new Thread(() => Watch(known)) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            watching = false;
            thread.Join();
        }

        private void Watch(Dictionary<int, string> known)
        {
            while (watching)
            {
                Thread.Sleep(200);
                var now = Snapshot();
                foreach (var process in stopTrace ? known : now)
                {
                    // stopped: a process that is gone; started: a new one, or one that has since loaded another executable
                    string name;
                    bool gone = !(stopTrace ? now : known).TryGetValue(process.Key, out name);
                    if (gone || (!stopTrace && name != process.Value))
                        Raise(process.Key, process.Value);
                }
                known = now;
            }
        }

        private void Raise(int pid, string name)
        {
            var newEvent = new ManagementBaseObject();
            newEvent.Properties["ProcessName"] = new PropertyData { Value = name };
            newEvent.Properties["ProcessID"] = new PropertyData { Value = (uint)pid };
            var handler = EventArrived;
            if (handler != null)
                handler(this, new EventArrivedEventArgs { NewEvent = newEvent });
        }

        // pid to the file name of its executable, for each process whose executable can be read
        private static Dictionary<int, string> Snapshot()
        {
            var processes = new Dictionary<int, string>();
            var buffer = new byte[4096];
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                long length = (long)readlink(dir + "/exe", buffer, (IntPtr)buffer.Length);
                if (length > 0)
                    processes[pid] = Path.GetFileName(Encoding.UTF8.GetString(buffer, 0, (int)length));
            }
            return processes;
        }

        [DllImport("libc")]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);
    }
}
