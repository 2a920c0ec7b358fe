// Stand-in for the metrics emitter library (Microsoft.Azure.HybridServices.Metrics and MetricsHelper):
// MdmMetricsEmitter appends each metric it is given as one line to the file its configuration names.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Microsoft.Azure.HybridServices.Metrics
{
    public interface IMetricsEmitter
    {
        void Log(string metricName, OrderedDictionary dimensions, OrderedDictionary annotations);

        void Log(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations);
    }

    public interface IMetricsConfiguration
    {
        string MetricsFilePath { get; }
    }

    public class MdmMetricsEmitter : IMetricsEmitter
    {
        private readonly IMetricsConfiguration configuration;
        private readonly Dictionary<string, List<string>> metrics;

        public MdmMetricsEmitter(IMetricsConfiguration configuration, Func<Dictionary<string, List<string>>> metricsToCreate)
        {
            this.configuration = configuration;
            this.metrics = metricsToCreate();
        }

        public void Log(string metricName, OrderedDictionary dimensions, OrderedDictionary annotations) => this.Log(metricName, 1, dimensions, annotations);

        public void Log(string metricName, long metricValue, OrderedDictionary dimensions, OrderedDictionary annotations)
        {
            if (!this.metrics.ContainsKey(metricName))
            {
                throw new ArgumentException("Metric not created: " + metricName);
            }

            string Join(OrderedDictionary d) => string.Join(",", d.Keys.Cast<object>().Select(k => k + "=" + d[k]));
            lock (this.metrics)
            {
                File.AppendAllText(this.configuration.MetricsFilePath, $"{metricName}\t{metricValue}\t{Join(dimensions)}\t{Join(annotations)}{Environment.NewLine}");
            }
        }
    }
}

namespace MetricsHelper
{
    using Microsoft.Azure.HybridServices.Metrics;

    /// <summary>
    /// A metrics configuration that names the file the metrics go to.
    /// </summary>
    public class MetricsConfiguration : IMetricsConfiguration
    {
        public string MetricsFilePath { get; set; }
    }
}
