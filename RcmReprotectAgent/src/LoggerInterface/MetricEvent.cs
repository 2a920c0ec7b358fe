namespace RcmReprotectAgent.LoggerInterface
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.Tracing;
    using System.Threading;
    using global::LoggerInterface;

    /// <summary>
    /// Custom class to define the metric event to send to EventHub.
    /// </summary>
    [EventData]
    public class MetricEvent : MetricEventBase
    {
        /// <summary>
        /// Returned by GetEventVersion. Nothing in this class changes it.
        /// </summary>
        private string eventVersion = "1.0";

        /// <summary>
        /// Initializes a new instance of the <see cref="MetricEvent"/> class.
        /// </summary>
        /// <param name="fetchLogContext">Option to fetch log context into log event.</param>
        public MetricEvent(bool fetchLogContext = true)
        {
            // With fetchLogContext false, PreciseTimeStamp stays at default(DateTime), Pid and Tid
            // stay 0, and the context strings stay null.
            if (fetchLogContext)
            {
                LogContext lc = Logger.Instance.GetLogContext();

                // The time is taken when the event is built, not when it is written to the event
                // source.
                this.PreciseTimeStamp = DateTime.UtcNow;
                this.Pid = Process.GetCurrentProcess().Id;
                this.Tid = Thread.CurrentThread.ManagedThreadId;

                // A missing log context leaves only the context fields null.
                if (!ReferenceEquals(lc, null))
                {
                    // ActivityId is read through the LogContextBase type.
                    this.ActivityId = ((LogContextBase)lc).ActivityId.ToString();
                    this.ApplianceId = lc.ApplianceId;
                    this.ApplianceComponentName = lc.ComponentName;
                    this.ServiceVersion = lc.ServiceVersion;
                    this.StampName = lc.RcmStampName;
                    this.AgentMachineId = lc.AgentMachineId;
                    this.DiskId = lc.DiskId;
                }
            }
        }

        /// <summary>
        /// Gets PreciseTimeStamp
        /// </summary>
        public DateTime PreciseTimeStamp { get; private set; }

        /// <summary>
        /// Gets activity id
        /// </summary>
        public string ActivityId { get; private set; }

        /// <summary>
        /// Gets pid
        /// </summary>
        public int Pid { get; private set; }

        /// <summary>
        /// Gets tid
        /// </summary>
        public int Tid { get; private set; }

        /// <summary>
        /// Gets ApplianceId
        /// </summary>
        public string ApplianceId { get; private set; }

        /// <summary>
        /// Gets ApplianceComponentName
        /// </summary>
        public string ApplianceComponentName { get; private set; }

        /// <summary>
        /// Gets ServiceVersion
        /// </summary>
        public string ServiceVersion { get; private set; }

        /// <summary>
        /// Gets AgentMachineId
        /// </summary>
        public string AgentMachineId { get; private set; }

        /// <summary>
        /// Gets DiskId
        /// </summary>
        public string DiskId { get; private set; }

        /// <summary>
        /// Writes event to eventsource
        /// </summary>
        /// <param name="eventSource">event source</param>
        /// <param name="options">event source options</param>
        public override void Write(EventSource eventSource, EventSourceOptions options)
        {
            // The event name comes from the runtime type, so a derived class is written under its
            // own name, while the payload layout follows MetricEvent.
            eventSource.Write<MetricEvent>(this.GetType().Name, options, this);
        }

        /// <summary>
        /// Version of event schema
        /// </summary>
        /// <returns>Version of this event type.</returns>
        public string GetEventVersion()
        {
            return this.eventVersion;
        }
    }
}
