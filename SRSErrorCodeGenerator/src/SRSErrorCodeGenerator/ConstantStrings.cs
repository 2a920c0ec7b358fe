namespace SRSErrorCodeGenerator
{
    /// <summary>
    /// Static class containing a list of constant strings.
    /// </summary>
    public static class ConstantStrings
    {
        /// <summary>
        /// Contants for Namespace.
        /// </summary>
        public const string SrsErrorsXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/SRSErrors.xsd";

        /// <summary>
        /// Constant for component Namespace.
        /// </summary>
        public const string SrsErrorsComponentXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/SRSErrorsComponent.xsd";

        /// <summary>
        /// Constant for metrics Namespace.
        /// </summary>
        public const string MetricsXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/Metrics.xsd";

        /// <summary>
        /// Constant for component metrics Namespace.
        /// </summary>
        public const string MetricsComponentXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/MetricsComponent.xsd";

        /// <summary>
        /// Constant for events Namespace.
        /// </summary>
        public const string EventsXsdNamespace = "http://schemas.microsoft.com/2010/dls/SRSEvents.xsd";

        /// <summary>
        /// Constant for component events Namespace.
        /// </summary>
        public const string EventsComponentXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/SRSEventsComponent.xsd";

        /// <summary>
        /// Constant for monitoring Namespace.
        /// </summary>
        public const string MonitoringXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/Monitoring.xsd";

        /// <summary>
        /// Constant for component monitoring Namespace.
        /// </summary>
        public const string MonitoringComponentXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/MonitoringComponent.xsd";

        /// <summary>
        /// Constant for health issue monitoring Namespace.
        /// </summary>
        public const string HealthIssueXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/HealthIssue.xsd";

        /// <summary>
        /// Constant for health issue component monitoring Namespace.
        /// </summary>
        public const string HealthIssueComponentXsdNamespace = "http://schemas.microsoft.com/2012/DisasterRecovery/HealthIssueComponent.xsd";

        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string SrsErrorHandling = @"/srserrorhandling";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string DataContract = @"/datacontract";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string BrimedorVmware = @"/inmagevmware";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string BrimedorFa = @"/inmagefa";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string SingleHost = @"/singlehost";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string RcmDataContract = @"/rcmdatacontract";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string GatewayDataContract = @"/gatewaydatacontract";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string Events = @"/events";

        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string MetricComponents = @"/metriccomponents";
        
        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string MonitoringComponents = @"/monitoringcomponents";

        /// <summary>
        /// Contants for path names.
        /// </summary>
        public const string HealthIssueComponents = @"/healthissuecomponents";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string SrsComponent = "SRS";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string AllDraComponent = "AllDRA";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string SrsMetricsComponent = "SrsMetrics";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string SrsDataContractComponent = "SrsDataContract";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string VMwareClientComponent = "VMwareClient";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string BrimeDorComponent = "BrimeDor";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string SingleHostComponent = "SingleHost";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string RcmDataContractComponent = "RcmDataContract";
        
        /// <summary>
        /// Constants for component names.
        /// </summary>
        public const string GatewayDataContractComponent = "GatewayDataContract";
    }
}
