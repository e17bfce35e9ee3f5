using System;
using System.ServiceModel;
using System.Threading;
using VAIOCareToolkit.WcfHelper;

namespace IntelMonitorBL.WCF
{
    /// <summary>
    /// Intel monitor proxy.
    /// </summary>
    public class IntelProxy : ClientBase<IIntelMonitorServiceContract>, IIntelMonitorServiceContract
    {
        /// <summary>
        /// Initializes a new instance of the IntelProxy class.
        /// </summary>
        public IntelProxy() :
            base(new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue, SendTimeout = TimeSpan.MaxValue },
                AgentWcfHost<Intel, IIntelMonitorServiceContract>.EndpointAddress())
        {}

        public void PrepareIntelData(DateTime currentDateTime)
        {
            Channel.PrepareIntelData(currentDateTime);
        }

        public void CollectSingleIntelLogs(DateTime currentDateTime)
        {
            Channel.CollectSingleIntelLogs(currentDateTime);
        }

        /// <summary>
        /// Waits for remote instance to become available.
        /// </summary>
        /// <param name="instance">An <see cref="IntelProxy"/> object.</param>
        /// <returns>True if instance is available; otherwise false.</returns>
        public static bool WaitForEvent(ref IntelProxy instance)
        {
            var result = false;

            const int retryCount = 50;

            var j = 0;
            instance = new IntelProxy();

            for (; j < retryCount; j++)
            {
                try
                {
                    instance.Open();
                }
                catch
                {
                    instance.Abort();
                    instance = new IntelProxy();
                    Thread.Sleep(1000);
                    continue;
                }

                break;
            }

            if (j != retryCount)
            {
                result = true;
            }

            return result;
        }
    }
}
