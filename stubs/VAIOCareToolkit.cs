// Stand-in for the VAIO Care host program (VAIOCareToolkit.*): only the members IntelMonitorBL calls, and what the
// example host needs to set them up. It keeps its settings and data in one folder, named by the environment variable
// VAIOCARE_HOME (default: the current folder) and read at each use; the README lists its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using VAIOCareToolkit.App;
using VAIOCareToolkit.KnownPath;
using VAIOCareToolkit.Localization;
using VAIOCareToolkit.Metrics;

namespace VAIOCareToolkit
{
    internal static class HostFolder
    {
        public static string PathOf(string name)
        {
            var home = Environment.GetEnvironmentVariable("VAIOCARE_HOME");
            return Path.Combine(string.IsNullOrEmpty(home) ? Directory.GetCurrentDirectory() : home, name);
        }

        // The value of a "name=value" line of a text file in the host folder, or null.
        public static string Setting(string file, string name)
        {
            var path = PathOf(file);
            if (!File.Exists(path))
                return null;
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0 && line.Substring(0, i).Trim() == name)
                    return line.Substring(i + 1).Trim();
            }
            return null;
        }

        public static bool IsOn(string setting)
        {
            return string.Equals(Setting("Settings.txt", setting), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace VAIOCareToolkit.App
{
    public enum VCHostProcess
    {
        VCMain,
        VCAgentService
    }

    public static class AppCore
    {
        public static VCHostProcess HostProcess { get; set; }
        public static readonly WcfHostRegistry WcfHosts = new WcfHostRegistry();
        public static readonly ServiceLocator ApplicationService = new ServiceLocator();
    }

    /// <summary>The host's WCF hosts, by name; the host closes them when it ends.</summary>
    public class WcfHostRegistry
    {
        public readonly Dictionary<string, ServiceHost> Hosts = new Dictionary<string, ServiceHost>();

        public void RegisterHost(string name, ServiceHost host)
        {
            Hosts[name] = host;
        }
    }

    /// <summary>Hands in the host's services.</summary>
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>
        {
            { typeof(IConfigurationMgr), new ConfigurationMgr() },
            { typeof(IMetricsLog), new MetricsLog() },
            { typeof(KnownPathManager), new KnownPathManager() },
            { typeof(ILocalizationService), new LocalizationService() }
        };

        public T GetInstanceOf<T>()
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }

    public interface IConfigurationMgr
    {
        bool IsFeatureAvailable(string feature);
    }

    /// <summary>Features are on where Settings.txt says "FEATURE=true".</summary>
    internal class ConfigurationMgr : IConfigurationMgr
    {
        public bool IsFeatureAvailable(string feature)
        {
            return HostFolder.IsOn(feature);
        }
    }
}

namespace VAIOCareToolkit.Plugins
{
    public interface IModuleInit
    {
        void Initialize();
    }
}

namespace VAIOCareToolkit.APIs
{
    public interface IMonitor
    {
        void Initialize(string languagePath = null, string cultureFolder = null);
        bool SetIntelData(int interval);
        object ConstructReport(bool constructForMetrics = false);
        void PackageIntelData(int days);
        void AddUnResolvedBIdsToMetrics();
        void Summarize(bool isEnableIntel);
        void PrepareIntelData(DateTime currentDateTime);
        void CollectSingleIntelLogs(DateTime currentDateTime);
    }

    public enum AggregationType
    {
        None,
        Integral,
        Total,
        Sum,
        Average
    }

    public class BaseMetricEntry
    {
        public string NewApplicationID { get; set; }
        public string Area { get; set; }
        public string Function { get; set; }
        public string Action { get; set; }
        public string Result { get; set; }
        public List<string> ExtensionKeys { get; set; }
        public int Value { get; set; }
        public AggregationType AggregationType { get; set; }
        public long StartTicks { get; set; }
        public long EndTicks { get; set; }
        public int ResolutionInSeconds { get; set; }
    }
}

namespace VAIOCareToolkit.WcfHelper
{
    /// <summary>A service of TService on a named pipe of the agent.</summary>
    public class AgentWcfHost<TService, TContract> : ServiceHost
    {
        public AgentWcfHost() : base(typeof(TService))
        {
            AddServiceEndpoint(typeof(TContract), new NetNamedPipeBinding(), EndpointAddress().Uri);
        }

        public static System.ServiceModel.EndpointAddress EndpointAddress()
        {
            return new System.ServiceModel.EndpointAddress("net.pipe://localhost/VAIOCare/" + typeof(TService).Name);
        }
    }
}

namespace VAIOCareToolkit.KnownPath
{
    /// <summary>Known folders are folders of the host folder, named as PathEnum names them.</summary>
    public class KnownPathManager
    {
        public enum PathEnum
        {
            SystemDrive
        }

        public string GetKnownPath(PathEnum path)
        {
            return HostFolder.PathOf(path.ToString());
        }
    }
}

namespace VAIOCareToolkit.Localization
{
    public interface ILocalizationService
    {
        T GetLocalizedResource<T>(string resourceSet, string key);
    }

    /// <summary>The strings of a resource set are the "key=text" lines of Strings/SET.txt.</summary>
    internal class LocalizationService : ILocalizationService
    {
        public T GetLocalizedResource<T>(string resourceSet, string key)
        {
            return (T)(object)(HostFolder.Setting(Path.Combine("Strings", resourceSet + ".txt"), key) ?? string.Empty);
        }
    }
}

namespace VAIOCareToolkit.PubSub
{
    public class QueryConfigSettingXME
    {
        public string EventTarget { get; set; }
    }

    public class CrossModuleCallbackData
    {
        public string PluginName { get; set; }
        public object PluginReply { get; set; }
    }

    public static class CrossModuleCommunication<T>
    {
        /// <summary>Asks the other modules; of them, OneClickCare answers its RunIntelMonitor setting.</summary>
        public static void Ask(T message, Action<CrossModuleCallbackData[]> callback)
        {
            var query = message as QueryConfigSettingXME;
            callback(query != null && query.EventTarget == "RunIntelMonitor"
                ? new[] { new CrossModuleCallbackData { PluginName = "OneClickCare", PluginReply = HostFolder.IsOn("RunIntelMonitor") } }
                : new CrossModuleCallbackData[0]);
        }
    }
}
