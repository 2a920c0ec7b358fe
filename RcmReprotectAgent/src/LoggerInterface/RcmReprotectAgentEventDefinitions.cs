/*
 * Defines the reprotect agent's event catalogue: message format strings, a static table that pairs
 * each RcmAgentEventId with a trace level and one of those formats, and factory methods that build
 * an event from that table. Each factory sets the Id. It then fills Message by looking up the
 * format for that same id in EventInfoCollection.Collection and passing it through string.Format
 * with the invariant culture. Adding an event needs a format string, a table entry under the new
 * id, and a factory whose lookup key matches its Id.
 */
namespace RcmReprotectAgent.LoggerInterface
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using RcmReplicationAgent.LoggerInterface;
    using System.Globalization;

    /// <summary>
    /// Every format here goes through composite formatting, even when no arguments follow. Any
    /// literal brace must therefore be doubled, as in the exception format, where {{exceptionType :
    /// {0}}} renders as {exceptionType : IOException}. A single brace would throw FormatException
    /// when the factory formats it.
    /// </summary>
    public class RcmAgentEventMsgFormats
    {
        /// <summary>
        /// Replication settings fetched.
        /// </summary>
        public static readonly string FetchedReplicationSettingsMsgFormat = "Fetched replication settings.";

        /// <summary>
        /// Thread is missing the log context.
        /// </summary>
        public static readonly string LogContextMissingEventMsgFormat = "Log context is not set on the current thread.";

        /// <summary>
        /// Fetching replication setting failed.
        /// </summary>
        public static readonly string ExceptionFetchingReplicationSettingsMsgFormat = "Replication settings could not be fetched.| Params: {{exceptionType : {0}}} {{exceptionMessage : {1}}}";

        /// <summary>
        /// Sample life cycle event message
        /// </summary>
        public static readonly string SampleLifeCycleErrorEventMsgFormat = "Stuff did not work.";

        /// <summary>
        /// Sample operation success event message
        /// </summary>
        public static readonly string SampleOperationSuccessEventMsgFormat = "Stuff worked.";

        /// <summary>
        /// Sample operation error event message
        /// </summary>
        public static readonly string SampleOperationErrorEventMsgFormat = "Stuff did not work.";
    }

    /// <summary>
    /// Pairs a trace level with an unformatted message template; only the RcmReprotectAgentEvent
    /// factories fill the template in.
    /// </summary>
    public class RcmAgentEventInfo
    {
        /// <summary>
        /// Gets or sets the trace level of the event.
        /// </summary>
        public TraceEventType TraceLevel { get; set; }

        /// <summary>
        /// Gets or sets the event message format. When the event is constructed,
        /// the message will be filled with the parameters passed to the constructor.
        /// </summary>
        public string EventMessageFormat { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RcmAgentEventInfo"/> class. 
        /// </summary>
        /// <param name="level">the level of the event.</param>
        /// <param name="eventMessageFormat">The event message format.</param>
        public RcmAgentEventInfo(TraceEventType level, string eventMessageFormat)
        {
            this.TraceLevel = level;
            // Stored as given; placeholders such as {0} stay unresolved until a factory passes
            // arguments to string.Format.
            this.EventMessageFormat = eventMessageFormat;
        }
    }

    /// <summary>
    /// Static lookup table keyed by event id. Every factory below indexes it directly, so an id
    /// without an entry throws KeyNotFoundException at the call.
    /// </summary>
    public class EventInfoCollection
    {
        /// <summary>
        /// Has nothing to set up, since the table is static and shared by all instances.
        /// </summary>
        public EventInfoCollection()
        {
        }

        /// <summary>
        /// Built once when the type is first used. The collection initializer calls Add, so listing
        /// the same id twice throws during type initialization, and every later access to the type
        /// fails as well.
        /// </summary>
        public static Dictionary<RcmAgentEventId, RcmAgentEventInfo> Collection { get; } =
            new Dictionary<RcmAgentEventId, RcmAgentEventInfo>
            {
                {
                    RcmAgentEventId.FetchedReplicationSettings, new RcmAgentEventInfo(
                        TraceEventType.Information,
                        RcmAgentEventMsgFormats.FetchedReplicationSettingsMsgFormat)
                },
                {
                    RcmAgentEventId.LogContextMissingEvent, new RcmAgentEventInfo(
                        TraceEventType.Warning,
                        RcmAgentEventMsgFormats.LogContextMissingEventMsgFormat)
                },
                {
                    RcmAgentEventId.ExceptionFetchingReplicationSettings,
                    new RcmAgentEventInfo(
                        TraceEventType.Warning,
                        RcmAgentEventMsgFormats.ExceptionFetchingReplicationSettingsMsgFormat)
                },
                {
                    RcmAgentEventId.SampleLifeCycleErrorEvent,
                    new RcmAgentEventInfo(
                        TraceEventType.Error,
                        RcmAgentEventMsgFormats.SampleLifeCycleErrorEventMsgFormat)
                },
                {
                    RcmAgentEventId.SampleOperationSuccessEvent,
                    new RcmAgentEventInfo(
                        TraceEventType.Information,
                        RcmAgentEventMsgFormats.SampleOperationSuccessEventMsgFormat)
                },
                {
                    RcmAgentEventId.SampleOperationErrorEvent,
                    new RcmAgentEventInfo(
                        TraceEventType.Error,
                        RcmAgentEventMsgFormats.SampleOperationErrorEventMsgFormat)
                },
            };
    }

    /// <summary>
    /// Immutable once built: only the factories assign Id and Message, through object initializers
    /// that the private setters allow.
    /// </summary>
    public class RcmReprotectAgentEvent
    {
        public RcmAgentEventId Id { get; private set; }

        /// <summary>
        /// Holds the fully formatted text, not the template. The trace level is not copied here and
        /// must be looked up in EventInfoCollection by Id.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Replication settings fetched.
        /// </summary>
        public static RcmReprotectAgentEvent FetchedReplicationSettings()
        {
            // No arguments are passed, so the format comes back unchanged, apart from doubled
            // braces collapsing to single ones.
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.FetchedReplicationSettings,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.FetchedReplicationSettings].EventMessageFormat)
            };
        }

        /// <summary>
        /// Log context is not set on the current thread.
        /// </summary>
        public static RcmReprotectAgentEvent LogContextMissingEvent()
        {
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.LogContextMissingEvent,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.LogContextMissingEvent].EventMessageFormat)
            };
        }

        /// <summary>
        /// Fetching replication setting failed.
        /// </summary>
        public static RcmReprotectAgentEvent ExceptionFetchingReplicationSettings(string exceptionType, string exceptionMessage)
        {
            // Example: exceptionType "IOException" and exceptionMessage "disk full" give
            // "Replication settings could not be fetched.| Params: {exceptionType : IOException}
            // {exceptionMessage : disk full}". A null argument is formatted as an empty string.
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.ExceptionFetchingReplicationSettings,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.ExceptionFetchingReplicationSettings].EventMessageFormat,
                    exceptionType,
                    exceptionMessage)
            };
        }

        /// <summary>
        /// Sample life cycle error event.
        /// </summary>
        /// <returns></returns>
        public static RcmReprotectAgentEvent SampleLifeCycleErrorEvent()
        {
            // The lookup key must match the Id set above. A copy of this method for a new event
            // that changes only one of them would label the event with one id and another id's
            // message.
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.SampleLifeCycleErrorEvent,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.SampleLifeCycleErrorEvent].EventMessageFormat)
            };
        }

        /// <summary>
        /// Sample operation success event.
        /// </summary>
        /// <returns></returns>
        public static RcmReprotectAgentEvent SampleOperationSuccessEvent()
        {
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.SampleOperationSuccessEvent,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.SampleOperationSuccessEvent].EventMessageFormat)
            };
        }

        /// <summary>
        /// Sample operation error event.
        /// </summary>
        /// <returns></returns>
        public static RcmReprotectAgentEvent SampleOperationErrorEvent()
        {
            // Shares its message text with the lifecycle error event but not its id, so the two
            // can only be told apart by Id.
            return new RcmReprotectAgentEvent
            {
                Id = RcmAgentEventId.SampleOperationErrorEvent,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    EventInfoCollection.Collection[RcmAgentEventId.SampleOperationErrorEvent].EventMessageFormat)
            };
        }
    }
}
