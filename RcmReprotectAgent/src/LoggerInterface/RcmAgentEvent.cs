namespace RcmReprotectAgent.LoggerInterface
{
    using RcmAgentCommonLib.LoggerInterface;
    using RcmReplicationAgent.LoggerInterface;

    /// <summary>
    /// The service's life-cycle events.
    /// </summary>
    public class RcmAgentEvent : IRcmAgentEvent
    {
        /// <summary>
        /// Private, so an event can only come from the factories below, and each Id always carries
        /// its fixed message.
        /// </summary>
        private RcmAgentEvent(RcmAgentEventId id, string message)
        {
            this.Id = id;
            this.Message = message;
        }

        public RcmAgentEventId Id { get; }

        public string Message { get; }

        /// <summary>
        /// The enum value is the logged number, so renumbering RcmAgentEventId changes the ids
        /// already in use.
        /// </summary>
        public int EventId => (int)this.Id;

        public static RcmAgentEvent ServiceStarted() => new RcmAgentEvent(RcmAgentEventId.ServiceStarted, "Service started.");

        public static RcmAgentEvent ServiceStopped() => new RcmAgentEvent(RcmAgentEventId.ServiceStopped, "Service stopped.");

        public static RcmAgentEvent ServiceConfigured() => new RcmAgentEvent(RcmAgentEventId.ServiceConfigured, "Service configured.");

        public static RcmAgentEvent ServiceRegistered() => new RcmAgentEvent(RcmAgentEventId.ServiceRegistered, "Service registered.");

        public static RcmAgentEvent ServiceUnregistered() => new RcmAgentEvent(RcmAgentEventId.ServiceUnregistered, "Service unregistered.");

        public static RcmAgentEvent ServiceUnconfigured() => new RcmAgentEvent(RcmAgentEventId.ServiceUnconfigured, "Service unconfigured.");

        public static RcmAgentEvent ServiceConfigurationFailed(string exceptionType, string exceptionMessage) =>
            Failed(RcmAgentEventId.ServiceConfigurationFailed, "Service configuration failed.", exceptionType, exceptionMessage);

        public static RcmAgentEvent ServiceRegisterationFailed(string exceptionType, string exceptionMessage) =>
            Failed(RcmAgentEventId.ServiceRegisterationFailed, "Service registration failed.", exceptionType, exceptionMessage);

        public static RcmAgentEvent ServiceUnregisterationFailed(string exceptionType, string exceptionMessage) =>
            Failed(RcmAgentEventId.ServiceUnregisterationFailed, "Service unregistration failed.", exceptionType, exceptionMessage);

        public static RcmAgentEvent ServiceUnconfigurationFailed(string exceptionType, string exceptionMessage) =>
            Failed(RcmAgentEventId.ServiceUnconfigurationFailed, "Service unconfiguration failed.", exceptionType, exceptionMessage);

        /// <summary>
        /// The doubled braces are literal braces. For example, ("TimeoutException", "timed out") on
        /// registration gives "Service registration failed.| Params: {exceptionType :
        /// TimeoutException} {exceptionMessage : timed out}".
        /// </summary>
        private static RcmAgentEvent Failed(RcmAgentEventId id, string message, string exceptionType, string exceptionMessage) =>
            new RcmAgentEvent(id, $"{message}| Params: {{exceptionType : {exceptionType}}} {{exceptionMessage : {exceptionMessage}}}");
    }
}
