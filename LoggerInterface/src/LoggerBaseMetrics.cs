using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LoggerInterface
{
    using System;
    using System.Collections.Specialized;
    using Microsoft.Azure.HybridServices.Metrics;

    /// <summary>
    /// Names used in GetMetricsToCreate, the Metrics enum and the Log calls are matched by string
    /// only; the compiler checks none of them against each other.
    /// </summary>
    public static class LoggerBaseMetrics
    {
        /// <summary>
        /// The given emitter to use as a default when logging.
        /// </summary>
        private static IMetricsEmitter metricsHelper;

        /// <summary>
        /// Sets the metrics emitter used as a default when logging.
        /// </summary>
        /// <param name="emitter">The metrics emitter to use as a default when logging.</param>
        public static void Initialize(IMetricsEmitter emitter)
        {
            // Replaces any earlier emitter; passing null turns off the default, so later calls
            // without an emitter are dropped.
            metricsHelper = emitter;
        }

        /// <summary>
        /// Returns a dictionary which maps metric names to a list of dimension names.
        /// </summary>
        /// <returns>The metrics and dimensions for LoggerBase metrics</returns>
        public static Dictionary<string, List<string>> GetMetricsToCreate()
        {
            // A new dictionary on each call, so callers may change the result without touching
            // later results.
            return new Dictionary<string, List<string>>
            {
                ["LoggerBaseAssertionHit"] = new List<string> { "ComponentName", "MethodName" },
                ["PossibleCodeBug"] = new List<string> { "ExceptionName", "MethodName" },
            };
        }

        /// <summary>
        /// Used to help make sure variables are added.  If variables change, compilation will break.
        /// </summary>
        /// <param name="FilePath">The path to the source file containing the code that called Assert.</param>
        /// <param name="LineNumber">The line number in the source file that the Assert fired on.</param>
        /// <param name="Message">The message logged when the assertion is hit.</param>
        /// <returns>The annotations for LoggerBaseAssertionHit</returns>
        public static LoggerBaseAssertionHitAnnotationType LoggerBaseAssertionHitAnnotations(string FilePath, string LineNumber, string Message)
        {
            // Positional arguments are all strings, so swapping FilePath and LineNumber still
            // compiles.
            return new LoggerBaseAssertionHitAnnotationType(FilePath, LineNumber, Message);
        }

        /// <summary>
        /// Used to help make sure variables are added.  If variables change, compilation will break.
        /// </summary>
        /// <param name="Exception">A copy of the exception.</param>
        /// <param name="FilePath">The path to the source file containing the code that called ReportPossibleCodeBug.</param>
        /// <param name="LineNumber">The line number in the source file that ReportPossibleCodeBug fired on.</param>
        /// <returns>The annotations for PossibleCodeBug</returns>
        public static PossibleCodeBugAnnotationType PossibleCodeBugAnnotations(string Exception, string FilePath, string LineNumber)
        {
            // The parameter order, with Exception first, differs from the assertion annotations,
            // where FilePath comes first.
            return new PossibleCodeBugAnnotationType(Exception, FilePath, LineNumber);
        }

        /// <summary>
        /// An enum of all the metric names.
        /// </summary>
        public enum Metrics
        {
            /// <summary>
            /// An assertion was hit in LoggerBase
            /// </summary>
            LoggerBaseAssertionHit,

            /// <summary>
            /// A code branch that is not expected to be reached was hit, indicating a possible code bug.
            /// </summary>
            PossibleCodeBug,
        }

        /// <summary>
        /// Used to help make sure variables are added.  If variables change, compilation will break.
        /// </summary>
        public class LoggerBaseAssertionHitAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="LoggerBaseAssertionHitAnnotationType"/> class.
            /// </summary>
            /// <param name="FilePath">The path to the source file containing the code that called Assert.</param>
            /// <param name="LineNumber">The line number in the source file that the Assert fired on.</param>
            /// <param name="Message">The message logged when the assertion is hit.</param>
            public LoggerBaseAssertionHitAnnotationType(string FilePath, string LineNumber, string Message)
            {
                this.FilePath = FilePath;
                // The line number is kept as a string, matching the string annotation values
                // handed to the emitter.
                this.LineNumber = LineNumber;
                this.Message = Message;
            }

            /// <summary>
            /// Gets or sets the path to the source file containing the code that called Assert.
            /// </summary>
            public string FilePath { get; set; }

            /// <summary>
            /// Gets or sets the line number in the source file that the Assert fired on.
            /// </summary>
            public string LineNumber { get; set; }

            /// <summary>
            /// Gets or sets the message logged when the assertion is hit.
            /// </summary>
            public string Message { get; set; }
        }

        /// <summary>
        /// Used to help make sure variables are added.  If variables change, compilation will break.
        /// </summary>
        public class PossibleCodeBugAnnotationType
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="PossibleCodeBugAnnotationType"/> class.
            /// </summary>
            /// <param name="Exception">A copy of the exception.</param>
            /// <param name="FilePath">The path to the source file containing the code that called ReportPossibleCodeBug.</param>
            /// <param name="LineNumber">The line number in the source file that ReportPossibleCodeBug fired on.</param>
            public PossibleCodeBugAnnotationType(string Exception, string FilePath, string LineNumber)
            {
                this.Exception = Exception;
                this.FilePath = FilePath;
                this.LineNumber = LineNumber;
            }

            /// <summary>
            /// Gets or sets a copy of the exception.
            /// </summary>
            public string Exception { get; set; }

            /// <summary>
            /// Gets or sets the path to the source file containing the code that called ReportPossibleCodeBug.
            /// </summary>
            public string FilePath { get; set; }

            /// <summary>
            /// Gets or sets the line number in the source file that ReportPossibleCodeBug fired on.
            /// </summary>
            public string LineNumber { get; set; }
        }

        /// <summary>
        /// Logs a LoggerBaseAssertionHit metric.
        /// </summary>
        /// <param name="metricsEmitter">The emitter that will log the metric.</param>
        /// <param name="ComponentName">The name of the component logging the message.</param>
        /// <param name="MethodName">The name of the method which is hit.</param>
        /// <param name="annotations">The annotations to modify the behavior of the sender in some way.</param>
        public static void LogLoggerBaseAssertionHit(this IMetricsEmitter metricsEmitter, string ComponentName, string MethodName, LoggerBaseAssertionHitAnnotationType annotations)
        {
            // A null receiver falls back to the emitter set by Initialize, so this extension can
            // be called on a null reference without throwing.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            // With no emitter at all the metric is dropped silently; only an attached debugger
            // notices, by breaking here.
            if (metricsEmitter == null)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // Returning instead of throwing keeps a failed assertion report from turning into
                // a second failure in the caller.
                return;
            }

            // The dimension names and their order match the LoggerBaseAssertionHit entry in
            // GetMetricsToCreate; renaming one here without changing it there leaves the two out
            // of step.
            OrderedDictionary dimensions = new OrderedDictionary();
            dimensions.Add("ComponentName", ComponentName);
            dimensions.Add("MethodName", MethodName);

            OrderedDictionary annotationsDictionary = new OrderedDictionary();
            // The annotations argument is read without a null check, so a null value throws
            // NullReferenceException here, after the emitter was already found.
            annotationsDictionary.Add("FilePath", annotations.FilePath);
            annotationsDictionary.Add("LineNumber", annotations.LineNumber);
            annotationsDictionary.Add("Message", annotations.Message);

            // The metric name string must equal the key in GetMetricsToCreate and the Metrics enum
            // member name.
            metricsEmitter.Log("LoggerBaseAssertionHit", dimensions, annotationsDictionary);
        }

        /// <summary>
        /// Logs a PossibleCodeBug metric.
        /// </summary>
        /// <param name="metricsEmitter">The emitter that will log the metric.</param>
        /// <param name="ExceptionName">The exception thrown.</param>
        /// <param name="MethodName">The name of the method which is hit.</param>
        /// <param name="annotations">The annotations to modify the behavior of the sender in some way.</param>
        public static void LogPossibleCodeBug(this IMetricsEmitter metricsEmitter, string ExceptionName, string MethodName, PossibleCodeBugAnnotationType annotations)
        {
            // Same fallback as LogLoggerBaseAssertionHit: the explicit emitter wins, otherwise the
            // one set by Initialize is used.
            metricsEmitter = metricsEmitter ?? metricsHelper;

            // Dropped silently when neither emitter exists; a debugger, if attached, breaks so the
            // lost report is seen.
            if (metricsEmitter == null)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                return;
            }

            // Keys and order follow the PossibleCodeBug entry in GetMetricsToCreate:
            // ExceptionName, then MethodName.
            OrderedDictionary dimensions = new OrderedDictionary();
            dimensions.Add("ExceptionName", ExceptionName);
            dimensions.Add("MethodName", MethodName);

            OrderedDictionary annotationsDictionary = new OrderedDictionary();
            // A null annotations argument throws here, since it is dereferenced with no check.
            annotationsDictionary.Add("Exception", annotations.Exception);
            annotationsDictionary.Add("FilePath", annotations.FilePath);
            annotationsDictionary.Add("LineNumber", annotations.LineNumber);

            // The name must stay identical to the PossibleCodeBug key and enum member.
            metricsEmitter.Log("PossibleCodeBug", dimensions, annotationsDictionary);
        }
    }
}
