using System;
using System.Diagnostics;

namespace LoggerInterface
{
    /// <summary>
    /// Common log interface for all loggers.
    /// </summary>
    public interface ILoggerInterface
    {
        /// <summary>
        /// Every method takes the caller location first, usually from CallInfo.Site().
        /// </summary>
        void LogException(CallInfo callerInfo, Exception e);

        void LogException(CallInfo callerInfo, Exception e, string format, params object[] args);

        void LogError(CallInfo callerInfo, string format, params object[] args);

        void LogInfo(CallInfo callerInfo, string format, params object[] args);

        void LogInfo(CallInfo callerInfo, LogOptions logOptions, string format, params object[] args);

        void LogVerbose(CallInfo callerInfo, string format, params object[] args);

        void LogWarning(CallInfo callerInfo, string format, params object[] args);

        void LogMethodEntry(CallInfo callerInfo);

        void LogMethodExit(CallInfo callerInfo);

        void LogEvent(CallInfo callerInfo, int eventId, string message, Exception ex = null);

        void LogEvent(CallInfo callerInfo, string eventName, string message, Exception ex = null);

        void LogEvent(CallInfo callerInfo, string eventName, string message, TraceEventType? traceLevel, Exception ex = null);

        void LogEvent(CallInfo callerInfo, GenericEvent genericEvent, string message);

        /// <summary>
        /// Implementations differ: DummyLogger does nothing, the shim throws on failure in every
        /// build.
        /// </summary>
        void DebugAssert(CallInfo callerInfo, bool condition, string format, params object[] args);

        /// <summary>
        /// On a false condition both implementations here throw rather than only log.
        /// </summary>
        void Assert(CallInfo callerInfo, bool condition, string format, params object[] args);

        /// <summary>
        /// The shim throws NotImplementedException; DummyLogger ignores it.
        /// </summary>
        void SetLogContext(string serializedLogContext);

        /// <summary>
        /// May be Guid.Empty when no id is available, or a new Guid on each call.
        /// </summary>
        Guid GetCurrentActivityId();

        string GetClientRequestId();

        string GetAcceptLanguage();

        /// <summary>
        /// The counter methods do nothing in both implementations here.
        /// </summary>
        void IncrementCounter(int perfCounterId);

        void IncrementCounterBy(int perfCounterId, long value);

        void DecrementCounter(int perfCounterId);

        void SetCounterValue(int perfCounterId, long value);
    }

    /// <summary>
    /// Options to be passed to log output.
    /// </summary>
    [Flags]
    public enum LogOptions
    {
        /// <summary>
        /// No options.
        /// </summary>
        None = 0x0,

        /// <summary>
        /// Prevent the log from being chunked. Useful in cases where it is known that the message is small
        /// and we do not want any characters to be removed.
        /// </summary>
        NoChunking = 0x1,
    }
}
