using VAIOCareToolkit.WcfHelper;

namespace IntelMonitorBL.WCF
{
    /// <summary>
    /// Intel monitor host.
    /// </summary>
    public class IntelHost : AgentWcfHost<Intel, IIntelMonitorServiceContract>
    {
    }
}
