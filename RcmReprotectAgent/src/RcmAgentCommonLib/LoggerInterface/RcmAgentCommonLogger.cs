/*
 * Builds the agents' logger on the shared logging base: events go to the base's event source and a
 * private FileLogger, which appends one timestamped line per event to a file in LogFolder. The log
 * context is held by the base and replaced whole by SetLogContext; MergeLogContext builds a new
 * context from the current one plus the non-empty members of another. The public Log methods
 * capture the caller's method, file and line, and the GetEventObject overrides give the base one
 * event type, always at Information level.
 */
namespace RcmAgentCommonLib.LoggerInterface
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using global::LoggerInterface;
    using Newtonsoft.Json;

    /// <summary>
    /// Log context shared by the agents: the common ids plus the appliance, component and version.
    /// </summary>
    [DataContract]
    public class RcmAgentCommonLogContext : LogContextBase
    {
        /// <summary>
        /// These constructors all end in the four-argument one, with a null appliance id and
        /// Guid.Empty activity id where none is given.
        /// </summary>
        public RcmAgentCommonLogContext(string componentName, string serviceVersion)
            : this(componentName, serviceVersion, null, Guid.Empty)
        {
        }

        public RcmAgentCommonLogContext(string componentName, string serviceVersion, Guid activityId)
            : this(componentName, serviceVersion, null, activityId)
        {
        }

        public RcmAgentCommonLogContext(string componentName, string serviceVersion, string applianceId)
            : this(componentName, serviceVersion, applianceId, Guid.Empty)
        {
        }

        public RcmAgentCommonLogContext(string componentName, string serviceVersion, string applianceId, Guid activityId)
        {
            this.ComponentName = componentName;
            this.ServiceVersion = serviceVersion;
            this.ApplianceId = applianceId;
            this.ActivityId = activityId;
        }

        [DataMember]
        public string ApplianceId { get; set; }

        [DataMember]
        public string ComponentName { get; set; }

        [DataMember]
        public string ServiceVersion { get; set; }

        [DataMember]
        public string RcmStampName { get; set; }
    }

    /// <summary>
    /// An event of an agent: its id and message.
    /// </summary>
    public interface IRcmAgentEvent
    {
        int EventId { get; }

        string Message { get; }
    }

    /// <summary>
    /// The log context a task runs with: the task base sets the task's ids on its thread (SetLogContext).
    /// </summary>
    public class RcmAgentTaskLogContext
    {
    }

    /// <summary>
    /// Common logger of the agents: events go to the event source and, one line each, to
    /// the log file of the folder that <see cref="LogFolder"/> names.
    /// </summary>
    public class RcmAgentCommonLogger<TLogContext> : LoggerBaseEx<TLogContext>
        where TLogContext : RcmAgentCommonLogContext, new()
    {
        /// <summary>
        /// The private constructor runs first and sets fileLogger, so setting LogFolder here can
        /// pass the folder on to it.
        /// </summary>
        public RcmAgentCommonLogger(string eventSourceName, string logFolder, string logFileName)
            : this(eventSourceName, new FileLogger(logFileName))
        {
            this.LogFolder = logFolder;
        }

        private RcmAgentCommonLogger(string eventSourceName, FileLogger fileLogger)
            : base(eventSourceName, s => JsonConvert.DeserializeObject<TLogContext>(s), fileLogger)
        {
            this.fileLogger = fileLogger;
        }

        private readonly FileLogger fileLogger;

        public string LogFolder
        {
            get => this.fileLogger.Folder;
            set => this.fileLogger.Folder = value;
        }

        /// <summary>
        /// Shows warnings and errors on stderr too.
        /// </summary>
        public bool EchoToConsole
        {
            get => this.fileLogger.EchoToConsole;
            set => this.fileLogger.EchoToConsole = value;
        }

        public void InitializeLogContext(string applianceId, string activityId)
        {
            // activityId must be a GUID string; Guid.Parse throws on null or other text before any
            // context is set.
            this.SetLogContext(new TLogContext { ApplianceId = applianceId, ActivityId = Guid.Parse(activityId) });
        }

        /// <summary>
        /// Sets on the current context each member that the given context holds (non-null, non-empty id).
        /// </summary>
        public void MergeLogContext(TLogContext logContext)
        {
            var current = this.GetLogContext();
            // A JSON round trip gives a separate copy, so the context currently set is not changed
            // in place; with no current context the merge starts from a new TLogContext.
            var merged = current == null ? new TLogContext() : JsonConvert.DeserializeObject<TLogContext>(JsonConvert.SerializeObject(current));
            foreach (var property in typeof(TLogContext).GetProperties())
            {
                // Read-only and indexer properties are skipped, since SetValue cannot set them or
                // needs index arguments.
                if (!property.CanWrite || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                object value = property.GetValue(logContext);
                // Null and Guid.Empty mean unset. Example: current ApplianceId "A" and given
                // ComponentName "C" with null ApplianceId and empty ActivityId give "A", "C" and
                // the current activity id. An empty string is not null, so it still overwrites,
                // and any non-Guid value type always does.
                if (value != null && !(value is Guid guid && guid == Guid.Empty))
                {
                    property.SetValue(merged, value);
                }
            }

            this.SetLogContext(merged);
        }

        /// <summary>
        /// The message goes in as the argument of "{0}", so braces in it are not read as format
        /// items; the compiler fills method, file and line at the call site.
        /// </summary>
        public void LogInfo(string message, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
            this.LogInfo(CallInfo.Site(method, file, line), "{0}", message);

        public void LogWarning(string message, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
            this.LogWarning(CallInfo.Site(method, file, line), "{0}", message);

        public void LogError(string message, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
            this.LogError(CallInfo.Site(method, file, line), "{0}", message);

        public void LogEvent(IRcmAgentEvent rcmAgentEvent, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
            this.LogEvent(CallInfo.Site(method, file, line), rcmAgentEvent.EventId, rcmAgentEvent.Message);

        public void LogException(Exception ex, string message = null, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            if (message == null)
            {
                this.LogException(CallInfo.Site(method, file, line), ex);
            }
            else
            {
                this.LogException(CallInfo.Site(method, file, line), ex, "{0}", message);
            }
        }

        public override EventBase GetEventObject(GenericEvent eventType) => new AgentDiagnosticEvent { ServiceEventName = eventType.ToString(), ServiceEventId = (int)eventType };

        public override EventBase GetEventObject(int eventId, out TraceEventType traceLevel)
        {
            // Numbered and named events always get Information level here, whatever the id or
            // name.
            traceLevel = TraceEventType.Information;
            return new AgentDiagnosticEvent { ServiceEventId = eventId };
        }

        public override EventBase GetEventObject(string eventName, out TraceEventType traceLevel)
        {
            traceLevel = TraceEventType.Information;
            return new AgentDiagnosticEvent { ServiceEventName = eventName };
        }

        public override EventBase GetEventObject(Exception ex, out bool knownException)
        {
            // Exceptions not derived from SystemException count as known: RcmAgentException is
            // known, IOException is not.
            knownException = !(ex is SystemException);
            return new AgentDiagnosticEvent { ServiceEventName = ex.GetType().Name };
        }

        public override EventBase GetLogContextMissingEventObject() => new AgentDiagnosticEvent { ServiceEventName = "LogContextMissingEvent" };

        private class AgentDiagnosticEvent : DiagnosticEventBase
        {
        }

        /// <summary>
        /// Writes each event as a line of the log file.
        /// </summary>
        private class FileLogger : Microsoft.Extensions.Logging.ILogger
        {
            private readonly string fileName;

            public FileLogger(string fileName)
            {
                this.fileName = fileName;
            }

            public string Folder { get; set; }

            public bool EchoToConsole { get; set; }

            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // evt is null when the state is not an EventBase; the line then holds an empty
                // caller-info field.
                var evt = state as EventBase;
                // A metric carries no message; its name, value, dimensions and annotations are written.
                string message = state is MetricEventBase metric
                    ? $"Metric {metric.MetricName}={metric.MetricValue} {metric.Dimensions} {metric.Annotations}"
                    : formatter(state, exception);
                // Echo needs all three: echo turned on, level Warning or above, and no "Exception:
                // " text in the message, so such messages reach only the file.
                if (this.EchoToConsole && logLevel >= Microsoft.Extensions.Logging.LogLevel.Warning && !message.Contains("Exception: "))
                {
                    Console.Error.WriteLine(message);
                }

                // "O" writes a round-trip ISO 8601 UTC timestamp, so lines sort by time as text.
                string line = $"{DateTime.UtcNow:O} [{logLevel}] {evt?.CallerInfo} {message}";

                // Locking on this FileLogger means calls through the same instance append one at a
                // time and lines do not interleave; other processes writing the file are not
                // covered.
                lock (this)
                {
                    // Runs on every write, so a deleted folder is recreated; Folder must be set
                    // first, since a null folder makes this call throw.
                    Directory.CreateDirectory(this.Folder);
                    File.AppendAllText(Path.Combine(this.Folder, this.fileName), line + Environment.NewLine);
                }
            }
        }
    }
}
