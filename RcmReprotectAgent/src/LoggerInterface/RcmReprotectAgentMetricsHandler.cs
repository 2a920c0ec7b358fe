namespace RcmReprotectAgent.LoggerInterface
{
    using System.Collections.Specialized;
    using global::LoggerInterface;
    using RcmAgentCommonLib.LoggerInterface;

    /// <summary>
    /// Metrics handler class. Please refer to IWarmPathMetricsHandler interface.
    /// </summary>
    public class RcmReprotectAgentMetricsHandler : IWarmPathMetricsHandler
    {
        private static object instanceLock = new object();

        private static RcmReprotectAgentMetricsHandler instance;

        /// <summary>
        /// Instance getter for singleton
        /// </summary>
        /// <returns>Singleton instance of RcmReprotectAgentMetricsHandler</returns>
        public static RcmReprotectAgentMetricsHandler GetInstance()
        {
            // The first check skips the lock once the instance exists. The second check, inside
            // the lock, ensures that two threads racing past the first check create only one
            // instance.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new RcmReprotectAgentMetricsHandler();
                    }
                }
            }

            return instance;
        }

        #region IWarmPathMetricsHandler methods

        /// <summary>
        /// Common api to trace metrics.
        /// </summary>
        /// <param name="metricName">Name of the metric.</param>
        /// <param name="metricValue">Value of the metric to be traced.</param>
        /// <param name="dimensions">Ordered dictionary containing extra parameters for the metric to be traced.</param>
        /// <param name="annotations">Ordered dictionary containing extra parameters for the metric to be traced.</param>
        public void TraceMetric(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations)
        {
            // Same mapping as RcmReprotectAgentMetricsEmitter. The event picks up the calling
            // thread's log context when it is built.
            Logger.Instance.LogMetric(CallInfo.Site(), new MetricEvent()
            {
                MetricName = metricName,
                MetricValue = metricValue,
                DimensionsMap = dimensions,
                AnnotationsMap = annotations
            });
        }

        #endregion

        // Private constructor to block Non-Singleton instance call
        private RcmReprotectAgentMetricsHandler()
        {
        }
    }
}
