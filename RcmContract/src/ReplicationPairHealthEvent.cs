using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Replication pair level health event
    /// </summary>
    [DataContract]
    public class ReplicationPairHealthEvent : HealthEvent
    {
        /// <summary>
        /// Replication pair level health constructor
        /// </summary>
        /// <param name="eventCode">Event code to uniquely identify a event.</param>
        /// <param name="eventSeverity">Event severity of HealthErrorSeverity type</param>
        /// <param name="eventSource">Event source</param>
        /// <param name="eventTime">Event time in utc</param>
        /// <param name="messageParams">Custom expressive keys and replacement values used to populate dynamic content of error payload.</param>
        public ReplicationPairHealthEvent(string eventCode, string eventSeverity, string eventSource, long eventTime, Dictionary<string, string> messageParams) : base(eventCode, eventSeverity, eventSource, eventTime, messageParams)
        {
        }

        /// <summary>
        /// ToSting method for the class
        /// </summary>
        public override string ToString()
        {
            // Same shape as the protection pair event; the two types differ only by class, which
            // sets the pair level.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
