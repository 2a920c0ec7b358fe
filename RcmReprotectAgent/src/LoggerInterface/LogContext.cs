namespace RcmReprotectAgent.LoggerInterface
{
    using System.Runtime.Serialization;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmContract;
    using RcmReprotectAgent.Service;

    /// <summary>
    /// Class to hold the contextual information for ReprotectAgent service.
    /// Please refer to the RcmAgentCommonLogContext class.
    /// </summary>
    [DataContract]
    public class LogContext : RcmAgentCommonLogContext
    {
        /// <summary>
        /// Gets or sets AgentMachineId
        /// </summary>
        [DataMember]
        public string AgentMachineId { get; set; }

        /// <summary>
        /// Gets or sets DiskId
        /// </summary>
        [DataMember]
        public string DiskId { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LogContext()
            : base(ServiceProperties.Instance.ComponentName, ServiceProperties.Instance.ServiceVersion)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LogContext(System.Guid activityId)
            : base(ServiceProperties.Instance.ComponentName, ServiceProperties.Instance.ServiceVersion, activityId)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LogContext(string applianceId)
            : base(ServiceProperties.Instance.ComponentName, ServiceProperties.Instance.ServiceVersion, applianceId)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public LogContext(string applianceId, System.Guid activityId)
            : base(ServiceProperties.Instance.ComponentName, ServiceProperties.Instance.ServiceVersion, applianceId, activityId)
        {
        }

        /// <summary>
        /// Converts log context to string
        /// </summary>
        /// <returns>Log context in string format</returns>
        public override string ToString()
        {
            // Every constructor passes the component name and service version from
            // ServiceProperties.Instance to the base. AgentMachineId and DiskId stay null until
            // they are set, and ErrorEvent and MetricEvent copy them as they stand.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
