/*
 * Marks the module initialized and, only when running inside the agent service process, opens an
 * IntelHost and registers it under the name "Intel". The class is exported as a single shared
 * IModuleInit part.
 */
using System.ComponentModel.Composition;
using VAIOCareToolkit.App;
using IntelMonitorBL.WCF;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.WcfHelper;

namespace IntelMonitorBL
{
    /// <summary>
    /// The module initialization class.
    /// </summary>
    [Export(typeof(IModuleInit)), PartCreationPolicy(CreationPolicy.Shared)]
    public class ModuleInit : IModuleInit
    {
        public void Initialize()
        {
            IsInitialized = true;
            IsPublished = false;

            // In any other host process nothing is opened; only the two flags are set.
            if (AppCore.HostProcess == VCHostProcess.VCAgentService)
            {
                var intelHost = new IntelHost();
                intelHost.Open();

                AppCore.WcfHosts.RegisterHost("Intel", intelHost);
            }
        }

        public void ConfigureLocalization()
        {
        }

        public bool IsInitialized { get; set; }
        public bool IsPublished {
            set;
            get;
        }
    }
}
