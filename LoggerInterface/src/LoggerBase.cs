namespace LoggerInterface
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.Tracing;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Microsoft.Azure.HybridServices.Metrics;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;

    /// <summary>
    /// Logger (EventSource) event object.
    /// </summary>
    public abstract class LoggerBase<TLogContext> : ILogger, ILoggerInterface where TLogContext : ILogContext, IShoeboxLogContext
    {
        /// <summary>
        /// Empty until SetServiceDefaults runs; events logged before that carry empty service
        /// fields.
        /// </summary>
        private string serviceName = string.Empty;
        private string deploymentName = string.Empty;
        private string stampName = string.Empty;
        private string region = string.Empty;
        private string deploymentMode = string.Empty;

        /// <summary>
        /// Static and async-local, so the context follows the async flow and is shared by every
        /// logger with the same TLogContext.
        /// </summary>
        private static readonly AsyncLocal<TLogContext> loggingContext = new AsyncLocal<TLogContext>();
        private const string BlockDelimiter = "|";

        private EventSource eventSource;
        private Func<string, TLogContext> deserializer;
        private Microsoft.Extensions.Logging.ILogger extensionsLogger;
        private IMetricsEmitter metricsEmitter;

        /// <summary>
        /// A fixed ServiceEventId stamped on every chunk after the first of a split message.
        /// </summary>
        private const int ContinuationLogId = 1984;

        // At the moment this is an arbitrary set of exception types which should not be happening in our code.
        private static readonly HashSet<Type> CodeBugs = new HashSet<Type>()
        {
            typeof(SystemException),
            typeof(ArgumentException),
            typeof(ArgumentNullException),
            typeof(ArgumentOutOfRangeException),
            typeof(ArithmeticException),
            typeof(ArrayTypeMismatchException),
            typeof(BadImageFormatException),
            typeof(DivideByZeroException),
            typeof(FormatException),
            typeof(IndexOutOfRangeException),
            typeof(InvalidCastException),
            typeof(InvalidOperationException),
            typeof(NotImplementedException),
            typeof(NotSupportedException),
            typeof(NullReferenceException),
            typeof(OutOfMemoryException),
            typeof(StackOverflowException),
            typeof(System.Collections.Generic.KeyNotFoundException),
            typeof(OverflowException),
            typeof(AccessViolationException),
            typeof(UriFormatException)
        };

        /// <summary>
        /// Handlers run inside IgnoreExceptions, so an exception thrown by a handler is swallowed.
        /// </summary>
        public event EventHandler OnLogException;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerBase{TLogContext}"/> class.
        /// </summary>
        internal LoggerBase(EventSource eventSource, Func<string, TLogContext> deserializer = null, Microsoft.Extensions.Logging.ILogger extensionsLogger = null)
        {
            this.eventSource = eventSource;
            // With no deserializer given, the context string is read as DataContract XML.
            this.deserializer = deserializer ?? new Func<string, TLogContext>(DataContractUtils<TLogContext>.Deserialize);
            this.extensionsLogger = extensionsLogger;
        }

        /// <summary>
        /// Obtain the EventSource name with which the Logger was registered for tracing
        /// </summary>
        /// <returns></returns>
        public string GetEventSourceName()
        {
            return eventSource.Name;
        }

        /// <summary>
        /// Assigns the metrics emitter object
        /// </summary>
        /// <param name="metricsEmitter"></param>
        public void SetMetricsEmitter(IMetricsEmitter metricsEmitter)
        {
            this.metricsEmitter = metricsEmitter;
        }

        /// <summary>
        /// Allows Logger users to set the default tracing information
        /// </summary>
        /// <param name="deploymentName">The name of the descriptive deployment.</param>
        /// <param name="stampName">Id of the stamp this service is being executed on.</param>
        /// <param name="serviceName">Friendly name of the current service</param>
        /// <param name="region">Id of the region this service is being executed from.</param>
        /// <param name="deploymentMode">The name of the deploymentMode.</param>
        public void SetServiceDefaults(string deploymentName, string serviceName, string stampName, string region, string deploymentMode = null)
        {
            this.deploymentName = deploymentName;
            this.serviceName = serviceName;
            this.stampName = stampName;
            this.region = region;
            this.deploymentMode = deploymentMode;
        }

        /// <summary>
        /// Flush any buffered events synchronously.
        /// </summary>
        public void Flush()
        {
            // EventSource does not have buffered events.
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="e">Log the excpetion.</param>
        public void LogException(CallInfo callerInfo, Exception e)
        {
            // Each inner exception of an AggregateException, flattened through nested aggregates,
            // is logged as a separate event.
            if (e is AggregateException)
            {
                foreach (Exception exception in (e as AggregateException).Flatten().InnerExceptions)
                {
                    this.LogExceptionInternal(callerInfo, exception, null);
                }
            }
            else
            {
                this.LogExceptionInternal(callerInfo, e, null);
            }
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="e">Log the excpetion.</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogException(CallInfo callerInfo, Exception e, string format, params object[] args)
        {
            if (e is AggregateException)
            {
                foreach (Exception exception in (e as AggregateException).Flatten().InnerExceptions)
                {
                    this.LogExceptionInternal(callerInfo, exception, format, args);
                }
            }
            else
            {
                this.LogExceptionInternal(callerInfo, e, format, args);
            }
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogError(CallInfo callerInfo, string format, params object[] args)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Error, GenericEvent.Error, LogOptions.None, format, args);
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogInfo(CallInfo callerInfo, string format, params object[] args)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Information, GenericEvent.Information, LogOptions.None, format, args);
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="continuationId">Continuation log id </param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogInfo(CallInfo callerInfo, Guid continuationId, string format, params object[] args)
        {
            // Formats and logs directly so the caller's continuationId labels the chunks of a long
            // message.
            this.IgnoreExceptions(() =>
             {
                 var eventObject = this.GetEventObject(GenericEvent.Information);
                 // With no args the format is used as is, so braces in plain text do not make
                 // string.Format throw.
                 var message = args.Any() ? string.Format(format, args) : format;
                 this.LogEventInternal(callerInfo, TraceEventType.Information, eventObject, message, LogOptions.None, continuationId);
             });
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="logOptions">The log options</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogInfo(CallInfo callerInfo, LogOptions logOptions, string format, params object[] args)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Information, GenericEvent.Information, logOptions, format, args);
        }

        /// <summary>
        /// Logs a verbose message.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogVerbose(CallInfo callerInfo, string format, params object[] args)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Verbose, GenericEvent.Verbose, LogOptions.None, format, args);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void LogWarning(CallInfo callerInfo, string format, params object[] args)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Warning, GenericEvent.Warning, LogOptions.None, format, args);
        }

        /// <summary>
        /// Logs a method entry.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        public void LogMethodEntry(CallInfo callerInfo)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Verbose, GenericEvent.MethodEntry, LogOptions.None, "[MethodCall] Entering {0}::{1}.", callerInfo.FilePath, callerInfo.MethodName);
        }

        /// <summary>
        /// Logs a method exit.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        public void LogMethodExit(CallInfo callerInfo)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Verbose, GenericEvent.MethodExit, LogOptions.None, "[MethodCall] Exiting {0}::{1}.", callerInfo.FilePath, callerInfo.MethodName);
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="eventId">Predefined event ids generated by the logger performance tool. Helps in mapping diagnostic events to event ids.</param>
        /// <param name="message">Event information or error message.</param>
        /// <param name="ex">Exception object if any</param>
        public void LogEvent(CallInfo callerInfo, int eventId, string message, Exception ex = null)
        {
            this.IgnoreExceptions(() =>
            {
                TraceEventType traceEventType;
                // The subclass maps the id to an event object and to the trace level it is logged
                // at.
                var eventObject = this.GetEventObject(eventId, out traceEventType);
                this.LogEventInternal(callerInfo, traceEventType, eventObject, message, LogOptions.None);

                if (ex != null)
                {
                    this.LogException(callerInfo, ex);
                }
            });
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="eventName">Predefined event names generated by the logger performance tool. Helps in mapping diagnostic event names to the event.</param>
        /// <param name="message">Event information or error message.</param>
        /// <param name="ex">Exception object if any</param>
        public void LogEvent(CallInfo callerInfo, string eventName, string message, Exception ex = null)
        {
            this.LogEvent(callerInfo, eventName, message, null, ex);
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="eventName">Predefined event names generated by the logger performance tool. Helps in mapping diagnostic event names to the event.</param>
        /// <param name="message">Event information or error message.</param>
        /// <param name="traceLevel">If logging as a different type from the designated eventTraceLevel. Pass null for this if not overriding the eventTraceLevel</param>
        /// <param name="ex">Exception object if any</param>
        public void LogEvent(CallInfo callerInfo, string eventName, string message, TraceEventType? traceLevel, Exception ex = null)
        {
            this.IgnoreExceptions(() =>
            {
                TraceEventType traceEventType;
                var eventObject = this.GetEventObject(eventName, out traceEventType);
                // A non-null traceLevel overrides the level the event name maps to.
                traceEventType = traceLevel != null ? traceLevel.Value : traceEventType;
                this.LogEventInternal(callerInfo, traceEventType, eventObject, message, LogOptions.None);

                if (ex != null)
                {
                    this.LogException(callerInfo, ex);
                }
            });
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="genericEvent">Predefined event type. Defines what the event is monitoring</param>
        /// <param name="message">Event information or error message.</param>
        public void LogEvent(CallInfo callerInfo, GenericEvent genericEvent, string message)
        {
            this.LogGenericEvent(callerInfo, TraceEventType.Information, genericEvent, LogOptions.None, message);
        }

        /// <summary>
        /// Logs a metric. (Metrics are an extension of the base event.)
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="metric">Reference to a custom metric derived from MetricEventBase</param>
        public virtual void LogMetric(CallInfo callerInfo, MetricEventBase metric)
        {
            // Metrics carry no message text; the event object holds the data.
            this.LogEventInternal(callerInfo, TraceEventType.Information, metric, String.Empty, LogOptions.None);
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="customEvent">The custom event object</param>
        public void LogEvent(CallInfo callerInfo, CustomEventBase customEvent)
        {
            this.LogEventInternal(callerInfo, customEvent.TraceLevel, customEvent, customEvent.Message, LogOptions.None);
        }

        /// <summary>
        /// Logs an error event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="errorEvent">The custom event object</param>
        public void LogEvent(CallInfo callerInfo, ErrorEventBase errorEvent)
        {
            this.LogEventInternal(callerInfo, TraceEventType.Error, errorEvent, errorEvent.Message, LogOptions.None);
        }

        /// <summary>
        /// Logs a Shoebox event.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="shoeboxEvent">The custom event object</param>
        /// <param name="eventProperties">The serializable event properties</param>
        public void LogShoeboxEvent(CallInfo callerInfo, ShoeboxEventBase shoeboxEvent, ShoeboxEventPropertiesBase eventProperties)
        {
            this.IgnoreExceptions(() =>
            {
                var logContext = this.GetLogContext();
                if (logContext != null)
                {
                    shoeboxEvent.SetLogContextInformation(logContext);
                    // Properties already set by the caller are kept; only a null payload is filled
                    // with the JSON of eventProperties.
                    if(shoeboxEvent.properties == null && eventProperties != null)
                    {
                        eventProperties.SetLogContextInformation(logContext);
                        shoeboxEvent.properties = JsonConvert.SerializeObject(eventProperties);
                    }
                }
                
                // Shoebox events are written only to the EventSource, never to the extension
                // logger.
                if (this.eventSource != null)
                {
                    EventSourceOptions eventSourceOptions = new EventSourceOptions { Level = EventLevel.Informational };
                    shoeboxEvent.Write(this.eventSource, eventSourceOptions);
                }
            });
        }

        /// <summary>
        /// Checks for the condition being true; logs an error if false.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="condition">Condition to check</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void DebugAssert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            // No-op for retail performance
        }

        /// <summary>
        /// Checks for the condition being true; logs an error if false.
        /// </summary>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="condition">Condition to check</param>
        /// <param name="format">Format string</param>
        /// <param name="args">Arguments to format.</param>
        public void Assert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            // Logging failures are swallowed, but the method still throws when the condition is
            // false.
            if (!condition)
            {
                string assertMessage = string.Empty;
                this.IgnoreExceptions(
                   () =>
                    {
                        var message = format != null ? string.Format(format, args) : string.Empty;
                        // Example: "Assertion failure at Foo.cs:42\nbad state." when the message
                        // is "bad state".
                        assertMessage = string.Format("Assertion failure at {0}:{1}\n{2}.", callerInfo.FilePath, callerInfo.LineNumber, message);
                        this.LogGenericEvent(callerInfo, TraceEventType.Error, GenericEvent.AssertionHit, LogOptions.None, assertMessage);

                        LoggerBaseMetrics.LogLoggerBaseAssertionHit(this.metricsEmitter, callerInfo.ComponentName, callerInfo.MethodName, LoggerBaseMetrics.LoggerBaseAssertionHitAnnotations(callerInfo.FilePath, callerInfo.LineNumber.ToString(), message));
                    });

                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // If formatting failed, assertMessage is still empty, but the exception is thrown
                // anyway.
                throw new Exception(assertMessage);
            }
        }

        /// <summary>
        /// Increments a performance counter. Does nothing.
        /// </summary>
        /// <param name="perfCounterId">The perf counter identifier.</param>
        public void IncrementCounter(int perfCounterId)
        {
            // No-op for runtime performance
        }

        /// <summary>
        /// Increments the named counter by value. Does nothing.
        /// </summary>
        /// <param name="perfCounterId">The perf counter identifier.</param>
        /// <param name="value">The value by which the counter should be incremented.</param>
        public void IncrementCounterBy(int perfCounterId, long value)
        {
            // No-op for runtime performance
        }

        /// <summary>
        /// Decrements a performance counter. Does nothing.
        /// </summary>
        /// <param name="perfCounterId">The perf counter identifier.</param>
        public void DecrementCounter(int perfCounterId)
        {
            // No-op for runtime performance
        }

        /// <summary>
        /// Sets the performance counter to the supplied value. Does nothing
        /// </summary>
        /// <param name="perfCounterId">The perf counter identifier.</param>
        /// <param name="value">The value to which the counter should be set.</param>
        public void SetCounterValue(int perfCounterId, long value)
        {
            // No-op for runtime performance
        }

        /// <summary>
        /// Sets the log context.
        /// This context is used to log during the lifetime of this service.
        /// </summary>
        /// <param name="serializedLogContext">The serialized log context.</param>
        public virtual void SetLogContext(string serializedLogContext)
        {
            // Failures in the deserializer are not caught here and reach the caller.
            this.SetLogContext(this.deserializer.Invoke(serializedLogContext));
        }

        public virtual void SetLogContext(TLogContext logContext)
        {
            // Set at the start of each request; the value flows to async calls started after this
            // point.
            loggingContext.Value = logContext;
        }

        /// <summary>
        /// Returns null when no context is set, and logs a warning event that includes the current
        /// stack trace.
        /// </summary>
        public TLogContext GetLogContext()
        {
            TLogContext logContext = this.GetLogContextInternal();

            // If the log context is null then log an event. Any failure while logging that event is swallowed.
            if (logContext == null)
            {
                this.IgnoreExceptions(() =>
                {
                    StackTrace stackTrace = new StackTrace();
                    var logContextMissingEvent = this.GetLogContextMissingEventObject();
                    logContextMissingEvent.StampName = this.stampName;
                    logContextMissingEvent.DeploymentName = this.deploymentName;
                    logContextMissingEvent.ServiceName = this.serviceName;
                    logContextMissingEvent.Region = this.region;
                    // LogLevel 3 matches (int)EventLevel.Warning, the level this event is written
                    // at.
                    logContextMissingEvent.LogLevel = 3;
                    logContextMissingEvent.DeploymentMode = this.deploymentMode;
                    logContextMissingEvent.Message = string.Format(
                        "A log context was not set on the thread and a trace attempt is being made. Current stack trace: {0}.",
                        stackTrace.ToString());

                    if (this.eventSource != null)
                    {
                        EventSourceOptions eventSourceOptions = new EventSourceOptions { Level = EventLevel.Warning };
                        logContextMissingEvent.Write(this.eventSource, eventSourceOptions);
                    }

                    this.extensionsLogger?.Log(LogLevel.Warning, EventTypes.LogContextMissingEvent, logContextMissingEvent, null, (state, exception) => state.Message);
                });
            }

            return logContext;
        }

        public void SetLogContext(ILogContext logContext)
        {
            this.SetLogContext((TLogContext)logContext);
        }

        ILogContext ILogger.GetLogContext()
        {
            return this.GetLogContext();
        }

        ILogContext ILogger.GetLogContext(string serializedLogContext)
        {
            // Only deserializes the string; the current context is not changed.
            return this.deserializer.Invoke(serializedLogContext);
        }

        /// <summary>
        /// Gets the current activity identifier.
        /// </summary>
        /// <returns>The activity id if set. Otherwise an empty GUID.</returns>
        public Guid GetCurrentActivityId()
        {
            var logContext = this.GetLogContext();
            if (logContext == null)
            {
                return Guid.Empty;
            }

            return logContext.ActivityId;
        }

        /// <summary>
        /// Gets the client request identifier
        /// </summary>
        /// <returns>The Client request id if set. Otherwise empty string.</returns>
        public string GetClientRequestId()
        {
            var logContext = this.GetLogContext();
            if (logContext == null)
            {
                return string.Empty;
            }

            return logContext.ClientRequestId;
        }

        /// <summary>
        /// Gets the accept language.
        /// </summary>
        /// <returns>The accept language if set. Otherwise "en-US".</returns>
        public string GetAcceptLanguage()
        {
            var logContext = this.GetLogContext();
            if (logContext == null)
            {
                return "en-US";
            }

            // Falls back to "en-US" both when there is no context and when AcceptLanguage is null.
            return logContext.AcceptLanguage ?? "en-US";
        }

        /// <summary>
        /// Get subscription Id.
        /// </summary>
        /// <returns>The subscription id if set. Otherwise empty string.</returns>
        public string GetSubscriptionId()
        {
            var logContext = this.GetLogContext();
            if (logContext == null)
            {
                return string.Empty;
            }

            // May return null when the context exists but SubscriptionId was never set.
            return logContext.SubscriptionId;
        }

        /// <summary>
        /// Do not call this method manually.
        /// This method returns list of strings of maximum length = maxChunkLength which is configurable.
        /// </summary>
        /// <param name="message">message to be split </param>
        /// <param name="chunkSize">Size of the chunk e.g 18000 Note try to keep it less than 20000 because we convert it into unicode string as we log .. Also we need to reserve few bytes to attach continutation Log Id</param>
        /// <returns></returns>
        public List<string> GetChunksList(string message, int chunkSize = EventBase.MaxMessageSize, Guid? continuationId = null)
        {
            var messages = new List<string>();

            // Total bytes  = no. of chars * no of bytes for ascii character (2 for UTF16)
            if (string.IsNullOrEmpty(message) || (message.Length * 2) <= chunkSize)
            {
                messages.Add(message);
                return messages;
            }

            // All chunks share one id so they can be joined again; a new one is made when the
            // caller gives none.
            continuationId = continuationId ?? System.Guid.NewGuid();
            int chunkId = 0;
            int startIndex = 0;
            string prefix;
            while (true)
            {
                // create prefix with format
                prefix = $"[Message continued with Id: {continuationId} Chunk: {chunkId++}].....";

                // If the prefix reached chunkSize/2 chars, availableChars would be 0 or negative
                // and the loop would never end, so chunkSize must stay well above twice the prefix
                // length.
                var availableChars = (chunkSize / 2) - prefix.Length;

                var endIndex = startIndex + availableChars;

                // If we reach the end of the message string.
                if (endIndex >= message.Length)
                {
                    break;
                }

                // Append prefix to tag with the Continuation Log Id and chunkId
                var messageChunk = prefix + message.Substring(startIndex, endIndex - startIndex);
                messages.Add(messageChunk);

                startIndex = endIndex;
            }

            // Finish the message. Do not put a limit on the length of message.
            var lastMessageChunk = prefix + message.Substring(startIndex);
            messages.Add(lastMessageChunk);

            return messages;
        }

        /// <summary>
        /// Overridable so a subclass can supply the context from elsewhere; GetLogContext and every
        /// log call use it.
        /// </summary>
        protected virtual TLogContext GetLogContextInternal()
        {
            return loggingContext.Value;
        }

        private void LogEventInternal(CallInfo callerInfo, TraceEventType traceLevel, EventBase eventObject, string message, LogOptions options, Guid? continuationId = null)
        {
            this.IgnoreExceptions(() =>
            {
                // NoChunking skips splitting and sends the whole message as a single event.
                if (options.HasFlag(LogOptions.NoChunking))
                {
                    this.LogEventInternalByChunk(callerInfo, traceLevel, eventObject, message);
                    return;
                }

                var messages = this.GetChunksList(message, EventBase.MaxMessageSize, continuationId);

                // The first chunk keeps the event's original id and name; they are changed only
                // after it has been written.
                var firstMessageChunk = messages.First();
                this.LogEventInternalByChunk(callerInfo, traceLevel, eventObject, firstMessageChunk);

                // It means message was not split in multiple chunks.
                if (messages.Count == 1)
                {
                    return;
                }

                // remove the first because it is already logged.
                messages.RemoveAt(0);

                // This will reset the EventName to continuation log for subsequent logs.
                var diagEvent = eventObject as DiagnosticEventBase;
                if (diagEvent != null)
                {
                    diagEvent.ServiceEventId = ContinuationLogId;
                    diagEvent.ServiceEventName = "ContinuationLog";
                }

                foreach (var messageChunk in messages)
                {
                    this.LogEventInternalByChunk(callerInfo, traceLevel, eventObject, messageChunk);
                }
            });
        }

        /// <summary>
        /// The event object is changed in place and then written, so reusing it for the next chunk
        /// overwrites the fields it held.
        /// </summary>
        private void LogEventInternalByChunk(CallInfo callerInfo, TraceEventType traceLevel, EventBase eventObject, string message)
        {
            this.IgnoreExceptions(
               () =>
                {
                    var logContext = this.GetLogContext();
                    if (logContext != null)
                    {
                        eventObject.SetLogContextInformation((ILogContext)logContext);
                    }

                    eventObject.SetCallerInformation(callerInfo);
                    eventObject.Message = message;
                    eventObject.StampName = this.stampName;
                    eventObject.DeploymentName = this.deploymentName;
                    eventObject.ServiceName = this.serviceName;
                    eventObject.Region = this.region;
                    eventObject.DeploymentMode = this.deploymentMode;

                    // If the traceLevel is verbose it will ALWAYS be logged despite the ETW color. Use with caution.
                    if (this.eventSource != null)
                    {
                        EventSourceOptions eventSourceOptions = new EventSourceOptions { Level = this.ToEventLevel(traceLevel) };
                        // LogLevel records the numeric EventLevel that was written, for example 2
                        // for Error.
                        eventObject.LogLevel = (int)eventSourceOptions.Level;
                        eventObject.Write(this.eventSource, eventSourceOptions);
                    }

                    // The extension logger gets the event object as state and shows only its
                    // Message.
                    this.extensionsLogger?.Log(this.ToLogLevel(traceLevel), this.GetEventId(eventObject), eventObject, null, (state, exception) => state.Message);
                });
        }

        private void LogExceptionInternal(CallInfo callerInfo, Exception e, string format, params object[] args)
        {
            this.IgnoreExceptions(
               () =>
                {
                    this.DebugAssert(callerInfo, e != null, "Exception being passed as null.");

                    StringBuilder builder = new StringBuilder();

                    if (format != null)
                    {
                        // Args are formatted only when there are some, so braces in a plain
                        // message are kept literally.
                        var userMessage = args.Any() ? string.Format(format, args) : format;
                        builder.AppendFormat("{0} {1} ", userMessage, BlockDelimiter);
                    }

                    // Uses the exception's ToString, so the type, message and stack trace are all
                    // included.
                    builder.AppendFormat("Exception: {0}.", e);
                    var exceptionMessageToLog = builder.ToString();

                    var knownException = false;

                    var exceptionEventObject = this.GetEventObject(e, out knownException);

                    // Exceptions the subclass marks as unknown are logged as Critical.
                    TraceEventType exceptionTraceEventType = knownException ? TraceEventType.Error : TraceEventType.Critical;

                    // Each exception writes two events: the specific exception event and a generic
                    // Error or UnknownException event.
                    this.LogEventInternal(callerInfo, exceptionTraceEventType, exceptionEventObject, exceptionMessageToLog, LogOptions.None);
                    this.LogGenericEvent(callerInfo, exceptionTraceEventType, knownException ? GenericEvent.Error : GenericEvent.UnhandledException, LogOptions.None, exceptionMessageToLog);

                    // Exact type match only; a subclass of a listed type is not counted.
                    if (CodeBugs.Contains(e.GetType()))
                    {
                        LoggerBaseMetrics.LogPossibleCodeBug(this.metricsEmitter, e.GetType().Name, callerInfo.MethodName, LoggerBaseMetrics.PossibleCodeBugAnnotations(e.ToString(), callerInfo.FilePath, callerInfo.LineNumber.ToString()));
                    }

                    // Fire Exception Handler for OnLogException Event
                    this.OnLogException?.Invoke(this, new LogExceptionEventArgs()
                    {
                        CallInfo = callerInfo,
                        Exception = e,
                        Message = exceptionMessageToLog,
                    });
                });
        }

        private void LogGenericEvent(CallInfo callerInfo, TraceEventType traceLevel, GenericEvent eventType, LogOptions options, string format, params object[] args)
        {
            this.IgnoreExceptions(
               () =>
                {
                    var eventObject = this.GetEventObject(eventType);
                    var message = args.Any() ? string.Format(format, args) : format;
                    this.LogEventInternal(callerInfo, traceLevel, eventObject, message, options);
                });
        }

        /// <summary>
        /// No logging failure ever reaches the caller; when a debugger is attached, execution
        /// breaks there.
        /// </summary>
        private void IgnoreExceptions(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        private EventLevel ToEventLevel(TraceEventType traceLevel)
        {
            switch (traceLevel)
            {
                case TraceEventType.Critical:
                    return EventLevel.Critical;
                case TraceEventType.Error:
                    return EventLevel.Error;
                case TraceEventType.Warning:
                    return EventLevel.Warning;
                case TraceEventType.Information:
                    return EventLevel.Informational;
                case TraceEventType.Verbose:
                    return EventLevel.Verbose;
                // Start, Stop and the other activity types map to Informational.
                default:
                    return EventLevel.Informational;
            }
        }

        private LogLevel ToLogLevel(TraceEventType traceLevel)
        {
            switch (traceLevel)
            {
                case TraceEventType.Critical:
                    return LogLevel.Critical;
                case TraceEventType.Error:
                    return LogLevel.Error;
                case TraceEventType.Warning:
                    return LogLevel.Warning;
                case TraceEventType.Information:
                    return LogLevel.Information;
                case TraceEventType.Verbose:
                    // Verbose maps to Trace, the lowest extension log level.
                    return LogLevel.Trace;
                default:
                    return LogLevel.Information;
            }
        }

        private EventId GetEventId(EventBase eventObject)
        {
            if(eventObject is ErrorEventBase)
            {
                return EventTypes.ErrorEvent;
            }
            else if(eventObject is MetricEventBase)
            {
                return EventTypes.MetricEvent;
            }

            return EventTypes.DiagnosticEvent;
        }

        public abstract EventBase GetEventObject(GenericEvent eventType);

        public abstract EventBase GetEventObject(int eventId, out TraceEventType traceLevel);

        public abstract EventBase GetEventObject(string eventName, out TraceEventType traceLevel);

        /// <summary>
        /// knownException chooses between Error and Critical and between the Error and
        /// UnknownException generic events.
        /// </summary>
        public abstract EventBase GetEventObject(Exception ex, out bool knownException);

        public abstract EventBase GetLogContextMissingEventObject();
    }
}
