namespace RcmReprotectAgent.Utilities
{
    using global::LoggerInterface;
    using RcmReprotectAgent.LoggerInterface;
    using System.Linq;

    /// <summary>
    /// Extensions to format log data
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs an <see cref="RcmReprotectAgentEvent"/>.
        /// </summary>
        /// <param name="logger">Logger from the caller.</param>
        /// <param name="callerInfo">Caller function detail for logging.</param>
        /// <param name="rcmAgentEvent">RCM event type.</param>
        public static void LogEvent(
            this RcmAgentCommonLib.LoggerInterface.RcmAgentCommonLogger<LogContext> logger,
            CallInfo callerInfo,
            RcmReprotectAgentEvent rcmAgentEvent)
        {
            // The event Id enum is passed as its integer value to the common logger.
            logger.LogEvent(
                callerInfo,
                (int)rcmAgentEvent.Id,
                rcmAgentEvent.Message);
        }

        /// <summary>
        /// Logs debug message at info trace level if service properties IsDebugMode is true.
        /// </summary>
        /// <param name="logger">Logger instance on which to operate</param>
        /// <param name="debugLoggingEnabled">Debug mode toggle.</param>
        /// <param name="callerInfo">Caller function detail for logging.</param>
        /// <param name="format">The format string.</param>
        /// <param name="args">Arguments for parameterized logging.</param>
        public static void LogDebug(
            this ILogger logger,
            bool debugLoggingEnabled,
            CallInfo callerInfo,
            string format,
            params object[] args)
        {
            // When disabled, nothing is formatted or written, so the arguments are never evaluated
            // into text.
            if (debugLoggingEnabled)
            {
                // Debug messages are written at info level, so they appear wherever info traces
                // are collected.
                logger.LogInfo(callerInfo, format, args);
            }
        }
    }
}
