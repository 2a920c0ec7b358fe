using Microsoft.Azure.HybridServices.Metrics;
using MetricsHelper;
using System.Collections.Generic;

namespace RcmAgentCommonLib.LoggerInterface
{
    /// <summary>
    /// Static class for holding metric logging methods and related data.
    /// </summary>
    public static class RcmReprotectAgentMetrics
    {
        /// <summary>
        /// Shared by every Log method in this class. It is null until one of the Initialize
        /// overloads runs, and the last call wins because nothing locks it.
        /// </summary>
        static IMetricsEmitter metricsHelper;

        /// <summary>
        /// Initializes the metrics helper.
        /// </summary>
        public static void Initialize(IMetricsEmitter metricsEmitter)
        {
            // AgentMetrics gets the same emitter first. If that call throws, this field keeps its
            // previous value.
            AgentMetrics.Initialize(metricsEmitter);
            metricsHelper = metricsEmitter;
        }

        /// <summary>
        /// Called from app creators, create and instance and pass the member for app/svc initialization
        /// </summary>
        public static IMetricsEmitter Initialize(IMetricsConfiguration configuration)
        {
            // GetMetricsToCreate is passed as a delegate, not its result, so the emitter decides
            // when the metric list is built.
            var emitter = new MdmMetricsEmitter(configuration, GetMetricsToCreate);
            // Unlike the other overload, this one does not initialize AgentMetrics. Passing the
            // returned emitter to Initialize(IMetricsEmitter) does that.
            metricsHelper = emitter;
            return emitter;
        }

        /// <summary>
        /// Creates a dictionary of metrics to be created in MDM
        /// </summary>
        public static Dictionary<string, List<string>> GetMetricsToCreate()
        {
            // One entry per Metrics member, keyed by its name. Each list names the dimensions, and
            // it must match the keys the Log methods add, in the same order. For example,
            // OperationFailed declares Operation, ExceptionType and Error, and LogOperationFailed
            // adds exactly those three. An empty list means no dimensions. A new Metrics member
            // needs an entry here.
            return new Dictionary<string, List<string>>()
            {
                {Metrics.ApplyStats.ToString(), new List<string>()},
                {Metrics.DeleteStats.ToString(), new List<string>()},
                {Metrics.NoFilesToApply.ToString(), new List<string>()},
                {Metrics.OperationFailed.ToString(), new List<string>(){"Operation", "ExceptionType", "Error"}},
                {Metrics.OperationSucceeded.ToString(), new List<string>(){"Operation"}},
                {Metrics.RpoLagDetected.ToString(), new List<string>()},
            };
        }

        /// <summary>
        /// Annotations for Apply Stats.
        /// </summary>
        public class ApplyStatsAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ApplyStatsAnnotationType"/> class.
            /// Annotations for Apply Stats.
            /// </summary>
            /// <param name="Msg">Message details</param>
            public ApplyStatsAnnotationType(string Msg)
            {
                // Msg is stored as given, null included. It becomes the Msg annotation when
                // logged.
                this.Msg = Msg;
            }

            /// <summary>
            /// Gets or sets .
            /// Message details
            /// </summary>
            public string Msg { get; set; }
        }

        /// <summary>
        /// Annotations for Delete Stats.
        /// </summary>
        public class DeleteStatsAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="DeleteStatsAnnotationType"/> class.
            /// Annotations for Delete Stats.
            /// </summary>
            /// <param name="Msg">Message details</param>
            public DeleteStatsAnnotationType(string Msg)
            {
                this.Msg = Msg;
            }

            /// <summary>
            /// Gets or sets .
            /// Message details
            /// </summary>
            public string Msg { get; set; }
        }

        /// <summary>
        /// Annotations for Operation Failed.
        /// </summary>
        public class OperationFailedAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="OperationFailedAnnotationType"/> class.
            /// Annotations for Operation Failed.
            /// </summary>
            /// <param name="Msg">Message details</param>
            public OperationFailedAnnotationType(string Msg)
            {
                this.Msg = Msg;
            }

            /// <summary>
            /// Gets or sets .
            /// Message details
            /// </summary>
            public string Msg { get; set; }
        }

        /// <summary>
        /// Annotations for Operation Succeeded.
        /// </summary>
        public class OperationSucceededAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="OperationSucceededAnnotationType"/> class.
            /// Annotations for Operation Succeeded.
            /// </summary>
            /// <param name="Msg">Message details</param>
            public OperationSucceededAnnotationType(string Msg)
            {
                this.Msg = Msg;
            }

            /// <summary>
            /// Gets or sets .
            /// Message details
            /// </summary>
            public string Msg { get; set; }
        }

        /// <summary>
        /// Annotations for Rpo Lag Detected.
        /// </summary>
        public class RpoLagDetectedAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="RpoLagDetectedAnnotationType"/> class.
            /// Annotations for Rpo Lag Detected.
            /// </summary>
            /// <param name="Msg">Message details</param>
            public RpoLagDetectedAnnotationType(string Msg)
            {
                this.Msg = Msg;
            }

            /// <summary>
            /// Gets or sets .
            /// Message details
            /// </summary>
            public string Msg { get; set; }
        }
        /// <summary>
        /// Constructs annotations for ApplyStats.
        /// </summary>
        /// <param name="Msg">Message details</param>
        public static ApplyStatsAnnotationType ApplyStatsAnnotations(string Msg)
        {
            return new ApplyStatsAnnotationType(Msg);
        }

        /// <summary>
        /// Constructs annotations for DeleteStats.
        /// </summary>
        /// <param name="Msg">Message details</param>
        public static DeleteStatsAnnotationType DeleteStatsAnnotations(string Msg)
        {
            return new DeleteStatsAnnotationType(Msg);
        }

        /// <summary>
        /// Constructs annotations for OperationFailed.
        /// </summary>
        /// <param name="Msg">Message details</param>
        public static OperationFailedAnnotationType OperationFailedAnnotations(string Msg)
        {
            return new OperationFailedAnnotationType(Msg);
        }

        /// <summary>
        /// Constructs annotations for OperationSucceeded.
        /// </summary>
        /// <param name="Msg">Message details</param>
        public static OperationSucceededAnnotationType OperationSucceededAnnotations(string Msg)
        {
            return new OperationSucceededAnnotationType(Msg);
        }

        /// <summary>
        /// Constructs annotations for RpoLagDetected.
        /// </summary>
        /// <param name="Msg">Message details</param>
        public static RpoLagDetectedAnnotationType RpoLagDetectedAnnotations(string Msg)
        {
            return new RpoLagDetectedAnnotationType(Msg);
        }

        /// <summary>
        /// Log Apply Stats
        /// </summary>
        public static void LogApplyStats(ApplyStatsAnnotationType annotations)
        {
            // With no emitter the metric is dropped and nothing is thrown. Under a debugger it
            // breaks first, so a missing Initialize shows up while debugging.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            // Empty because ApplyStats declares no dimensions in GetMetricsToCreate.
            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            // annotations is dereferenced without a check, so passing null throws
            // NullReferenceException. A null Msg is accepted as a value.
            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            // No logValue is passed for ApplyStats, DeleteStats, NoFilesToApply or RpoLagDetected.
            // Only the two Operation metrics carry a caller-supplied value.
            metricsHelper.Log(Metrics.ApplyStats.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Delete Stats
        /// </summary>
        public static void LogDeleteStats(DeleteStatsAnnotationType annotations)
        {
            // Same drop-and-break rule as LogApplyStats.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            metricsHelper.Log(Metrics.DeleteStats.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log No Files to Apply
        /// </summary>
        public static void LogNoFilesToApply()
        {
            // This metric has no annotations parameter, so both dictionaries stay empty.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            metricsHelper.Log(Metrics.NoFilesToApply.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Operation Failed
        /// </summary>
        public static void LogOperationFailed(string Operation, string ExceptionType, string Error, long logValue, OperationFailedAnnotationType annotations)
        {
            // Same drop-and-break rule as LogApplyStats.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            // The key order must follow the OperationFailed list in GetMetricsToCreate. The values
            // are free-form strings and are passed through unchanged.
            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Operation", Operation},
                {"ExceptionType", ExceptionType},
                {"Error", Error},
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            // logValue is passed through unchanged, for example 1 for a single failure.
            metricsHelper.Log(Metrics.OperationFailed.ToString(), logValue, logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Operation Succeeded
        /// </summary>
        public static void LogOperationSucceeded(string Operation, long logValue, OperationSucceededAnnotationType annotations)
        {
            // Same drop-and-break rule as LogApplyStats.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            // Operation is the single dimension declared for OperationSucceeded.
            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Operation", Operation},
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            // This overload carries logValue, like the OperationFailed one.
            metricsHelper.Log(Metrics.OperationSucceeded.ToString(), logValue, logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Rpo Lag Detected
        /// </summary>
        public static void LogRpoLagDetected(RpoLagDetectedAnnotationType annotations)
        {
            // Same drop-and-break rule as LogApplyStats.
            if (metricsHelper == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            // Only the Msg annotation distinguishes one lag report from another, because no
            // dimensions are declared.
            metricsHelper.Log(Metrics.RpoLagDetected.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Metrics for which helper methods are created.
        /// </summary>
        public enum Metrics
        {
            /// <summary>
            /// Details about bytes of changes applied for a change log blob.
            /// </summary>
            ApplyStats,

            /// <summary>
            /// Delete file during change log applier service execution.
            /// </summary>
            DeleteStats,

            /// <summary>
            /// Indicates no files to apply.
            /// </summary>
            NoFilesToApply,

            /// <summary>
            /// Indicates that the operation has failed.
            /// </summary>
            OperationFailed,

            /// <summary>
            /// Indicates that the operation has succeeded.
            /// </summary>
            OperationSucceeded,

            /// <summary>
            /// Indicates replication log lag too high, replication cycle on vm will be retried.
            /// </summary>
            RpoLagDetected,

        }

        /// <summary>
        /// Log Apply Stats
        /// </summary>
        public static void LogApplyStats(this IMetricsEmitter metricsEmitter, ApplyStatsAnnotationType annotations)
        {
            // Called as an extension on a null emitter, this does not throw and falls back to the
            // static emitter. For example, ((IMetricsEmitter)null).LogApplyStats(a) logs through
            // metricsHelper. This method and its static twin above must be changed together.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            // The metric is dropped only when both the given and the static emitter are null.
            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            // The emitter chosen above is used, not metricsHelper. An explicitly passed emitter
            // takes priority over the static one.
            metricsEmitter.Log(Metrics.ApplyStats.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Delete Stats
        /// </summary>
        public static void LogDeleteStats(this IMetricsEmitter metricsEmitter, DeleteStatsAnnotationType annotations)
        {
            // Same null fallback as the LogApplyStats extension.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            metricsEmitter.Log(Metrics.DeleteStats.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log No Files to Apply
        /// </summary>
        public static void LogNoFilesToApply(this IMetricsEmitter metricsEmitter)
        {
            // Same null fallback as the LogApplyStats extension.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            metricsEmitter.Log(Metrics.NoFilesToApply.ToString(), logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Operation Failed
        /// </summary>
        public static void LogOperationFailed(this IMetricsEmitter metricsEmitter, string Operation, string ExceptionType, string Error, long logValue, OperationFailedAnnotationType annotations)
        {
            // Same null fallback as the LogApplyStats extension.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            // The key order must match GetMetricsToCreate, as in the static LogOperationFailed.
            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Operation", Operation},
                {"ExceptionType", ExceptionType},
                {"Error", Error},
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            metricsEmitter.Log(Metrics.OperationFailed.ToString(), logValue, logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Operation Succeeded
        /// </summary>
        public static void LogOperationSucceeded(this IMetricsEmitter metricsEmitter, string Operation, long logValue, OperationSucceededAnnotationType annotations)
        {
            // Same null fallback as the LogApplyStats extension.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Operation", Operation},
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            metricsEmitter.Log(Metrics.OperationSucceeded.ToString(), logValue, logProperties, annotationProperties);
        }

        /// <summary>
        /// Log Rpo Lag Detected
        /// </summary>
        public static void LogRpoLagDetected(this IMetricsEmitter metricsEmitter, RpoLagDetectedAnnotationType annotations)
        {
            // Same null fallback as the LogApplyStats extension.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            if (metricsEmitter == null)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }

                return;
            }

            var logProperties = new System.Collections.Specialized.OrderedDictionary
            {
            };

            var annotationProperties = new System.Collections.Specialized.OrderedDictionary
            {
                {"Msg", annotations.Msg},
            };

            metricsEmitter.Log(Metrics.RpoLagDetected.ToString(), logProperties, annotationProperties);
        }

    }
}
