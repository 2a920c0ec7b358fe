/*
 * Lets subclasses build a logger from just an EventSource name, creating the EventSource here,
 * since the LoggerBase constructor is internal.
 */
namespace LoggerInterface
{
    using System;
    using System.Diagnostics.Tracing;
    using Microsoft.Extensions.Logging;

    public abstract class LoggerBaseEx<TLogContext> : LoggerBase<TLogContext> where TLogContext : ILogContext, IShoeboxLogContext
    {
        protected LoggerBaseEx(string eventSourceName, Func<string, TLogContext> deserializer = null, Microsoft.Extensions.Logging.ILogger extensionsLogger = null) : base(new EventSource(eventSourceName), deserializer, extensionsLogger)
        {
        }

        /// <summary>
        /// The settings go straight to the EventSource constructor; a null deserializer still falls
        /// back to DataContract XML.
        /// </summary>
        protected LoggerBaseEx(string eventSourceName, EventSourceSettings config, Func<string, TLogContext> deserializer = null, Microsoft.Extensions.Logging.ILogger extensionsLogger = null) : base(new EventSource(eventSourceName, config), deserializer, extensionsLogger)
        {
        }
    }
}
