/*
 * Routes agent metrics through one static emitter: AgentMetrics packs each metric's fields into
 * ordered dimension and annotation maps and passes them to the emitter given to Initialize. Until
 * Initialize runs, or after it is given null, each logging call returns without effect.
 * RcmAgentMetricsEmitter funnels both Log forms into one abstract TraceMetric that each agent
 * implements.
 */
namespace RcmAgentCommonLib.LoggerInterface
{
    using System.Collections.Specialized;
    using Microsoft.Azure.HybridServices.Metrics;

    /// <summary>
    /// Receives the metrics that the agents trace.
    /// </summary>
    public interface IWarmPathMetricsHandler
    {
        /// <summary>
        /// Dimensions and annotations are OrderedDictionary, so their entries keep the order the
        /// caller inserted them in.
        /// </summary>
        void TraceMetric(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations);
    }

    /// <summary>
    /// Metrics emitter of the agents; each agent says where a metric goes in TraceMetric.
    /// </summary>
    public abstract class RcmAgentMetricsEmitter : IMetricsEmitter
    {
        public void Log(string metricName, OrderedDictionary dimensions, OrderedDictionary annotations)
        {
            // A metric logged without a value counts as one occurrence, so it is traced with value
            // 1.
            this.TraceMetric(metricName, 1, dimensions, annotations);
        }

        public void Log(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations)
        {
            this.TraceMetric(metricName, metricValue, dimensions, annotations);
        }

        protected abstract void TraceMetric(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations);
    }

    /// <summary>
    /// Metrics common to the agents.
    /// </summary>
    public static class AgentMetrics
    {
        /// <summary>
        /// Static and shared by every caller in the process; a later Initialize call replaces the
        /// emitter for all of them.
        /// </summary>
        private static IMetricsEmitter metricsHelper;

        public static void Initialize(IMetricsEmitter metricsEmitter)
        {
            metricsHelper = metricsEmitter;
        }

        public static void LogUnexpectedCodePathHit(string MethodName, UnexpectedCodePathHitAnnotationType annotations)
        {
            if (metricsHelper == null)
            {
                return;
            }

            // The method name is the only dimension; file, line and message go in as annotations.
            var dimensions = new OrderedDictionary { { "MethodName", MethodName } };
            var annotationsDictionary = new OrderedDictionary
            {
                { "FilePath", annotations.FilePath },
                { "LineNumber", annotations.LineNumber },
                { "Message", annotations.Message },
            };
            metricsHelper.Log("UnexpectedCodePathHit", dimensions, annotationsDictionary);
        }

        /// <summary>
        /// Unlike LogUnexpectedCodePathHit, this passes the caller's value through (logValue), so
        /// it can report a count greater than one.
        /// </summary>
        public static void LogFilesWithoutMetadata(string SubscriptionId, long logValue, FilesWithoutMetadataAnnotationType annotations)
        {
            if (metricsHelper == null)
            {
                return;
            }

            // The subscription id is the only dimension; the storage account, container, pair id
            // and file list go in as annotations.
            var dimensions = new OrderedDictionary { { "SubscriptionId", SubscriptionId } };
            var annotationsDictionary = new OrderedDictionary
            {
                { "StorageAccountArmId", annotations.StorageAccountArmId },
                { "ContainerName", annotations.ContainerName },
                { "ReplicationPairId", annotations.ReplicationPairId },
                { "Files", annotations.Files },
            };
            metricsHelper.Log("FilesWithoutMetadata", logValue, dimensions, annotationsDictionary);
        }

        public class FilesWithoutMetadataAnnotationType
        {
            public FilesWithoutMetadataAnnotationType(string StorageAccountArmId, string ContainerName, string ReplicationPairId, string Files)
            {
                this.StorageAccountArmId = StorageAccountArmId;
                this.ContainerName = ContainerName;
                this.ReplicationPairId = ReplicationPairId;
                this.Files = Files;
            }

            public string StorageAccountArmId { get; }

            public string ContainerName { get; }

            public string ReplicationPairId { get; }

            public string Files { get; }
        }

        public class UnexpectedCodePathHitAnnotationType
        {
            public UnexpectedCodePathHitAnnotationType(string FilePath, string LineNumber, string Message)
            {
                this.FilePath = FilePath;
                this.LineNumber = LineNumber;
                this.Message = Message;
            }

            public string FilePath { get; }

            public string LineNumber { get; }

            public string Message { get; }
        }
    }
}
