using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Health event base class
    /// </summary>
    [DataContract]
    public abstract class HealthEvent
    {
        /// <summary>
        /// Health event constructor
        /// </summary>
        /// <param name="eventCode">Event code to uniquely identify a event.</param>
        /// <param name="eventSeverity">Event severity of HealthErrorSeverity type</param>
        /// <param name="eventSource">Event source</param>
        /// <param name="eventTimeUtc">Event time in utc</param>
        /// <param name="messageParams">Custom expressive keys and replacement values used to populate dynamic content of error payload.</param>
        public HealthEvent(string eventCode, string eventSeverity, string eventSource, long eventTimeUtc, Dictionary<string, string> messageParams)
        {
            // The message params are stored as given, so a null dictionary stays null, unlike
            // HealthIssue, which replaces null with an empty one.
            this.EventCode = eventCode;
            this.EventSeverity = eventSeverity;
            this.EventSource = eventSource;
            this.EventTimeUtc = eventTimeUtc;
            this.MessageParams = messageParams;
        }

        /// <summary>
        /// ToString method to be provided by each health event
        /// </summary>
        public abstract override string ToString();

        /// <summary>
        /// Unique code of the health issue
        /// </summary>
        [DataMember]
        public string EventCode { get; set; }

        /// <summary>
        /// Serverity of the health issue
        /// </summary>
        [DataMember]
        public string EventSeverity { get; set; }

        /// <summary>
        /// Event source of the issue. Example - AzureVmAgent
        /// </summary>
        [DataMember]
        public string EventSource { get; set; }

        /// <summary>
        /// Time of the event
        /// </summary>
        [DataMember]
        public long EventTimeUtc { get; set; }

        /// <summary>
        /// Message params
        /// </summary>
        [DataMember]
        public Dictionary<string, string> MessageParams { get; set; }
    }
}
