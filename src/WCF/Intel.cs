/*
 * Implements the Intel monitor service contract by passing each call's date and time to a new
 * IntelMonitor created for that call, so no state is kept between calls.
 */
using System;

namespace IntelMonitorBL.WCF
{
    /// <summary>
    /// Intel monitor contract implementation.
    /// </summary>
    public class Intel : IIntelMonitorServiceContract
    {
        public void PrepareIntelData(DateTime currentDateTime)
        {
            var intelMonitor = new IntelMonitor();

            intelMonitor.PrepareIntelData(currentDateTime);
        }

        public void CollectSingleIntelLogs(DateTime currentDateTime)
        {
            var intelMonitor = new IntelMonitor();
            intelMonitor.CollectSingleIntelLogs(currentDateTime);
        }
    }
}
