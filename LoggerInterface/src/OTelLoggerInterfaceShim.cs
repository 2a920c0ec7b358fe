/*
 * Adapts the logger contract onto a Microsoft.Extensions.Logging logger. Formatted calls forward
 * format and args as a message template, event calls map to EventIds, and TraceEventType maps to
 * log levels, with Verbose becoming Debug. Correlation values come from OpenTelemetry Baggage
 * rather than from a stored log context, so SetLogContext throws and LogContextPropagator is the
 * route for context. CallInfo is ignored except in Assert's fallback message, and counters and
 * method entry and exit do nothing.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using OpenTelemetry;

namespace LoggerInterface
{
    public class OTelLoggerInterfaceShim : ILoggerInterface
    {
        private Microsoft.Extensions.Logging.ILogger logger;
        public OTelLoggerInterfaceShim(Microsoft.Extensions.Logging.ILogger logger)
        {
            this.logger = logger;
        }

        public void Assert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            if(!condition)
            {
                // The failure is logged at Critical before the exception is built, so it is
                // recorded even though the throw ends the call.
                logger.LogCritical(format, args);
                string ExceptionString;
                try
                {
                    // With no args the format is used as it stands, so braces in it are not
                    // interpreted; Assert(ci, false, "count {0}", 5) throws with the message count
                    // 5.
                    ExceptionString = args.Any() ? string.Format(format, args) : format;
                }
                catch
                {
                    // A malformed template, or a null format with args, lands here; a null format
                    // falls back to Assertion failed at path:line method, taken from
                    // CallInfo.ToString.
                    ExceptionString = format ?? string.Format("Assertion failed at {0}.", callerInfo);
                }
                throw new Exception(ExceptionString);
            }
        }

        public void DebugAssert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            // Debug asserts here behave exactly like Assert in every build.
            this.Assert(callerInfo, condition, format, args);
        }

        public void DecrementCounter(int perfCounterId)
        {
                // no-op for now
        }

        public string GetAcceptLanguage()
        {
            // Falls back to en-US when no accept-language baggage item is present.
            return Baggage.GetBaggage(Microsoft.Azure.OpenTelemetry.BaggageItemName.AcceptLanguage) ?? "en-US";
        }

        public string GetClientRequestId()
        {
            return Baggage.GetBaggage(Microsoft.Azure.OpenTelemetry.BaggageItemName.ClientRequestId) ?? string.Empty;
        }

        public Guid GetCurrentActivityId()
        {
            Guid returnActivity;
            // TryParse leaves Guid.Empty when the correlation baggage is absent or is not a Guid,
            // and its return value is ignored, so callers get Guid.Empty in that case.
            Guid.TryParse(Baggage.GetBaggage(Microsoft.Azure.OpenTelemetry.BaggageItemName.CorrelationRequestId), out returnActivity);
            return returnActivity;
        }

        public void IncrementCounter(int perfCounterId)
        {
                // no-op for now
        }

        public void IncrementCounterBy(int perfCounterId, long value)
        {
                // no-op for now
        }

        public void LogError(CallInfo callerInfo, string format, params object[] args)
        {
            this.logger.LogError(format, args);
        }

        public void LogEvent(CallInfo callerInfo, int eventId, string message, Exception ex = null)
        {
            this.logger.LogInformation(new EventId(eventId), exception: ex, message);
        }

        public void LogEvent(CallInfo callerInfo, string eventName, string message, Exception ex = null)
        {
            // Events given only a name use id 0, with eventName as the EventId name.
            this.logger.LogInformation(new EventId(0, eventName), exception: ex, message);
        }

        public void LogEvent(CallInfo callerInfo, string eventName, string message, TraceEventType? traceLevel, Exception ex = null)
        {
            if(traceLevel != null)
            {
                switch(traceLevel)
                {
                    case TraceEventType.Critical:
                        this.logger.LogCritical(new EventId(0, eventName), ex, message);
                        break;
                    case TraceEventType.Error:
                        this.logger.LogError(new EventId(0, eventName), ex, message);
                        break;
                    case TraceEventType.Warning:
                        this.logger.LogWarning(new EventId(0, eventName), ex, message);
                        break;
                    case TraceEventType.Information:
                        this.logger.LogInformation(new EventId(0, eventName), ex, message);
                        break;
                    case TraceEventType.Verbose:
                        this.logger.LogDebug(new EventId(0, eventName), ex, message);
                        break;
                    // Any other TraceEventType value, such as Start or Stop, logs at Information.
                    default:
                        this.logger.LogInformation(new EventId(0, eventName), ex, message);
                        break;
                }
            }
            else
            {
                    // Assume information if traceLevel is null
                    this.logger.LogInformation(new EventId(0, eventName), ex, message);
            }
        }

        public void LogEvent(CallInfo callerInfo, GenericEvent genericEvent, string message)
        {
            // The enum's position becomes the id and its name the EventId name, so MethodEntry
            // becomes EventId 5 named MethodEntry.
            this.logger.LogInformation(new EventId((int)genericEvent, genericEvent.ToString()), message);
        }

        public void LogException(CallInfo callerInfo, Exception e)
        {
                this.LogException(callerInfo, e, "Exception: ");
        }

        public void LogException(CallInfo callerInfo, Exception e, string format, params object[] args)
        {
                var exceptionGenericEvent = GenericEvent.Exception;
                // Always logs at Error with EventId 12 named Exception, the position of
                // GenericEvent.Exception, and attaches e to the entry.
                this.logger.LogError(new EventId((int)exceptionGenericEvent, exceptionGenericEvent.ToString()), e, format, args);
        }

        public void LogInfo(CallInfo callerInfo, string format, params object[] args)
        {
            this.logger.LogInformation(format, args);
        }

        public void LogInfo(CallInfo callerInfo, LogOptions logOptions, string format, params object[] args)
        {
            // LogOptions such as NoChunking have no effect here; the call is forwarded unchanged.
            this.LogInfo(callerInfo, format, args);
        }

        public void LogMethodEntry(CallInfo callerInfo)
        {
                // no-op for now
        }

        public void LogMethodExit(CallInfo callerInfo)
        {
                // no-op for now
        }

        public void LogVerbose(CallInfo callerInfo, string format, params object[] args)
        {
            // Verbose maps to Debug, matching the TraceEventType mapping above.
            this.logger.LogDebug(format, args);
        }

        public void LogWarning(CallInfo callerInfo, string format, params object[] args)
        {
            this.logger.LogWarning(format, args);
        }

        public void SetCounterValue(int perfCounterId, long value)
        {
            // no-op for now
        }

        public void SetLogContext(string serializedLogContext)
        {
            throw new System.NotImplementedException("SetLogContext is not supported when using this shim. Use LogContextPropagator instead.");
        }
    }
}
