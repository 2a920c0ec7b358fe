namespace RcmReprotectAgent.LoggerInterface
{
    using System.Collections.Specialized;
    using RcmAgentCommonLib.LoggerInterface;
    using global::LoggerInterface;

    /// <summary>
    /// Metrics emitter for the source side reprotect agent.
    /// </summary>
    public class RcmReprotectAgentMetricsEmitter : RcmAgentMetricsEmitter
    {
        /// <summary>
        /// Common api to trace metric related to source side reprotect agent.
        /// </summary>
        /// <param name="metricName">Name of the metric.</param>
        /// <param name="metricValue">Value of metric tracked.</param>
        /// <param name="dimensions">Ordered dictionary containing extra parameters for the metric to be traced.</param>
        /// <param name="annotations">Ordered dictionary containing extra parameters for the metric to be traced.</param>
        protected override void TraceMetric(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations)
        {
            // The MetricEvent is built with fetchLogContext left true, so the current thread's log
            // context, time, process id and thread id are stamped on it at this call.
            Logger.Instance.LogMetric(CallInfo.Site(), new MetricEvent()
            {
                MetricName = metricName,
                MetricValue = metricValue,
                DimensionsMap = dimensions,
                AnnotationsMap = annotations
            });
        }
    }
}
