// Stand-in for Microsoft.Extensions.Logging: the ILogger, LogLevel, EventId and extension calls that
// LoggerInterface makes. The extensions format the message and hand it to ILogger.Log.
using System;

namespace Microsoft.Extensions.Logging
{
    public enum LogLevel { Trace, Debug, Information, Warning, Error, Critical, None }

    public struct EventId
    {
        public EventId(int id, string name = null) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
        public override string ToString() => Name ?? Id.ToString();
    }

    public interface ILogger
    {
        void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter);
    }

    public static class LoggerExtensions
    {
        public static void LogCritical(this ILogger logger, string message, params object[] args) => Write(logger, LogLevel.Critical, default, null, message, args);
        public static void LogCritical(this ILogger logger, EventId eventId, Exception exception, string message, params object[] args) => Write(logger, LogLevel.Critical, eventId, exception, message, args);
        public static void LogError(this ILogger logger, string message, params object[] args) => Write(logger, LogLevel.Error, default, null, message, args);
        public static void LogError(this ILogger logger, EventId eventId, Exception exception, string message, params object[] args) => Write(logger, LogLevel.Error, eventId, exception, message, args);
        public static void LogWarning(this ILogger logger, string message, params object[] args) => Write(logger, LogLevel.Warning, default, null, message, args);
        public static void LogWarning(this ILogger logger, EventId eventId, Exception exception, string message, params object[] args) => Write(logger, LogLevel.Warning, eventId, exception, message, args);
        public static void LogInformation(this ILogger logger, string message, params object[] args) => Write(logger, LogLevel.Information, default, null, message, args);
        public static void LogInformation(this ILogger logger, EventId eventId, string message, params object[] args) => Write(logger, LogLevel.Information, eventId, null, message, args);
        public static void LogInformation(this ILogger logger, EventId eventId, Exception exception, string message, params object[] args) => Write(logger, LogLevel.Information, eventId, exception, message, args);
        public static void LogDebug(this ILogger logger, string message, params object[] args) => Write(logger, LogLevel.Debug, default, null, message, args);
        public static void LogDebug(this ILogger logger, EventId eventId, Exception exception, string message, params object[] args) => Write(logger, LogLevel.Debug, eventId, exception, message, args);

        private static void Write(ILogger logger, LogLevel level, EventId eventId, Exception exception, string message, object[] args)
        {
            // This uses string.Format, so named placeholders such as "{Name}" with arguments throw
            // FormatException; the real extensions treat them as message templates and pass a
            // structured state rather than a string.
            string text = args == null || args.Length == 0 ? message : string.Format(message, args);
            logger.Log(level, eventId, text, exception, (state, ex) => state);
        }
    }
}
