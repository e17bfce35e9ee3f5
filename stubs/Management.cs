// Stand-in for WMI (System.Management), which Mono does not implement: the one class IntelMonitorBL queries,
// Win32_StartupCommand, whose instances are the files of the Startup folder in the host folder.
using System.IO;
using VAIOCareToolkit;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        public ManagementClass(string className)
        {
            _className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            // Only counts Win32_StartupCommand; System.Management enumerates instances of any WMI
            // class.
            if (_className != "Win32_StartupCommand")
                throw new NotSupportedException(_className);
            var folder = HostFolder.PathOf("Startup");
            return new ManagementObjectCollection(Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        internal ManagementObjectCollection(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }

        public void Dispose()
        {
        }
    }
}
