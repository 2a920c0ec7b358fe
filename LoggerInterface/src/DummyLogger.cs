/*
 * Implements the logger contract as a sink that produces no output, for places where a logger is
 * required but no logging is wanted. Every logging and counter method returns without effect, and
 * the context getters return null. GetCurrentActivityId returns a new random Guid on each call, so
 * two calls never share an id. Assert is the only method that can change control flow: a false
 * condition throws.
 */
using System;
using System.Diagnostics;

namespace LoggerInterface
{
    public class DummyLogger : ILoggerInterface
    {
        public void LogException(CallInfo callerInfo, Exception e)
        {}

        public void LogException(CallInfo callerInfo, Exception e, string format, params object[] args)
        {}

        public void LogError(CallInfo callerInfo, string format, params object[] args)
        {}

        public void LogInfo(CallInfo callerInfo, string format, params object[] args)
        {}

        public void LogInfo(CallInfo callerInfo, LogOptions options, string format, params object[] args)
        {}

        public void LogVerbose(CallInfo callerInfo, string format, params object[] args)
        {}

        public void LogWarning(CallInfo callerInfo, string format, params object[] args)
        {}

        public void LogMethodEntry(CallInfo callerInfo)
        {}

        public void LogMethodExit(CallInfo callerInfo)
        {}

        public void LogEvent(CallInfo callerInfo, int eventId, string message, Exception ex = null)
        {}

        public void LogEvent(CallInfo callerInfo, string eventName, string message, Exception ex = null)
        {}

        public void LogEvent(CallInfo callerInfo, string eventName, string message, TraceEventType? traceLevel, Exception ex = null)
        {}

        public void LogEvent(CallInfo callerInfo, GenericEvent genericEvent, string message)
        {}

        public void DebugAssert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {}

        /// <summary>
        /// A false condition throws a plain Exception whose text is Assertion failure at path:line,
        /// then a newline, then the formatted message. A null format leaves the message part empty,
        /// while a malformed format makes string.Format throw FormatException instead.
        /// </summary>
        public void Assert(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                var assertionFailureMessage = (format != null) ? string.Format(format, args) : String.Empty;
                throw new Exception(string.Format("Assertion failure at {0}:{1}\n{2}", callerInfo.FilePath, callerInfo.LineNumber, assertionFailureMessage));
            }
        }

        public void SetLogContext(string serializedLogContext)
        {}

        /// <summary>
        /// Returns null, so callers must handle having no serialized context.
        /// </summary>
        public string GetLogContext()
        {
            return null;
        }

        /// <summary>
        /// A fresh Guid per call, so entries cannot be correlated through this id.
        /// </summary>
        public Guid GetCurrentActivityId()
        {
            return Guid.NewGuid();
        }

        public string GetClientRequestId()
        {
            return null;
        }

        public string GetAcceptLanguage()
        {
            return null;
        }

        public void IncrementCounter(int perfCounterId)
        {}

        public void IncrementCounterBy(int perfCounterId, long value)
        {}

        public void DecrementCounter(int perfCounterId)
        {}

        public void SetCounterValue(int perfCounterId, long value)
        {}

        [Conditional("DEBUG")]
        private void DebugAssertInternal(CallInfo callerInfo, bool condition, string format, params object[] args)
        {
            Assert(callerInfo, condition, format, args);
        }
    }
}
