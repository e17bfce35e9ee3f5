// The example host: does VAIO Care's part for the Intel Monitor plug-in and no more. It runs as the agent service,
// loads IntelMonitorBL.dll with MEF from its own folder, initializes the modules, runs one verb on the monitor and
// closes the WCF hosts.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using VAIOCareToolkit.APIs;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Metrics;
using VAIOCareToolkit.Plugins;

namespace ExampleHost
{
    public static class Program
    {
        private const string Usage = "usage: ExampleHost.exe report DAYS | collect DATE | prepare DATE";

        public static int Main(string[] args)
        {
            int days = 0;
            var date = default(DateTime);
            var verb = args.Length == 2 ? args[0] : null;
            if (!(verb == "report" && int.TryParse(args[1], out days)
                  || (verb == "collect" || verb == "prepare") && DateTime.TryParse(args[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var container = Start(VCHostProcess.VCAgentService))
            {
                var monitor = container.GetExportedValue<IMonitor>();
                switch (verb)
                {
                    case "report":
                        monitor.Initialize();
                        monitor.SetIntelData(days);
                        Console.WriteLine(monitor.ConstructReport());
                        break;
                    case "collect":
                        monitor.CollectSingleIntelLogs(date);
                        break;
                    default:
                        monitor.PrepareIntelData(date);
                        break;
                }
                Stop();
            }
            return 0;
        }

        /// <summary>Loads the plug-ins of this folder with MEF, as the given host process, and initializes their modules.</summary>
        public static CompositionContainer Start(VCHostProcess hostProcess)
        {
            AppCore.HostProcess = hostProcess;
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var container = new CompositionContainer(new DirectoryCatalog(folder, "IntelMonitorBL.dll"));
            foreach (var module in container.GetExportedValues<IModuleInit>())
                module.Initialize();
            return container;
        }

        /// <summary>Closes the WCF hosts and writes the metrics file, as the host does when it ends.</summary>
        public static void Stop()
        {
            // Aborted, as the host is ending: Mono's named pipe listener at times waits out its whole close timeout.
            foreach (var host in AppCore.WcfHosts.Hosts.Values)
                host.Abort();
            AppCore.WcfHosts.Hosts.Clear();
            AppCore.ApplicationService.GetInstanceOf<IMetricsLog>().UpdateMetricsFile();
        }
    }
}
