using System;
using System.ServiceModel;

namespace IntelMonitorBL
{
    /// <summary>
    /// The Intel monitor service contract interface.
    /// </summary>
    [ServiceContract]
    public interface IIntelMonitorServiceContract
    {
        [OperationContract]
        void PrepareIntelData(DateTime currentDateTime);

        [OperationContract]
        void CollectSingleIntelLogs(DateTime currentDateTime);
    }
}
