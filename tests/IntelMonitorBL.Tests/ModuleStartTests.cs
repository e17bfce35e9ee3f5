/*
 * Starts the example host program as a given host process and checks which WCF hosts it registers
 * in AppCore.WcfHosts. A Host is created first in each test, so the home folder, environment
 * variable and registry key are set up before Program.Start runs.
 */
using System.Linq;
using System.ServiceModel;
using ExampleHost;
using IntelMonitorBL.WCF;
using VAIOCareToolkit.App;
using VAIOCareToolkit.WcfHelper;
using Xunit;

namespace IntelMonitorBL.Tests
{
    public class ModuleStartTests
    {
        [Fact]
        public void InTheAgentServiceTheIntelServiceIsOpenedAndRegistered()
        {
            using (new Host())
            using (Program.Start(VCHostProcess.VCAgentService))
            {
                // Program.Stop runs in finally so the opened service is shut down even when an
                // assertion fails, before the Start result is disposed.
                try
                {
                    // The "Intel" entry must be an IntelHost, not just any host.
                    var host = Assert.IsType<IntelHost>(AppCore.WcfHosts.Hosts["Intel"]);
                    Assert.Equal(CommunicationState.Opened, host.State);
                    // Exactly one endpoint is expected, and Single throws if there are none or
                    // several.
                    Assert.Equal(AgentWcfHost<Intel, IIntelMonitorServiceContract>.EndpointAddress(), host.Description.Endpoints.Single().Address);
                }
                finally
                {
                    Program.Stop();
                }
            }
        }

        [Fact]
        public void OutsideTheAgentServiceNothingIsOpened()
        {
            using (new Host())
            using (Program.Start(VCHostProcess.VCMain))
            {
                // Under VCMain the registry of hosts stays empty.
                Assert.Empty(AppCore.WcfHosts.Hosts);
            }
        }
    }
}
