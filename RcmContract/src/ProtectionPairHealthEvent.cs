using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Protection pair level health event
    /// </summary>
    [DataContract]
    public class ProtectionPairHealthEvent : HealthEvent
    {
        /// <summary>
        /// Protection pair level health constructor
        /// </summary>
        /// <param name="eventCode">Event code to uniquely identify a event.</param>
        /// <param name="eventSeverity">Event severity of HealthErrorSeverity type</param>
        /// <param name="eventSource">Event source</param>
        /// <param name="eventTime">Event time in utc</param>
        /// <param name="messageParams">Custom expressive keys and replacement values used to populate dynamic content of error payload.</param>
        public ProtectionPairHealthEvent(string eventCode, string eventSeverity, string eventSource,  long eventTime, Dictionary<string, string> messageParams) : base(eventCode, eventSeverity, eventSource, eventTime, messageParams)
        {
        }

        /// <summary>
        /// ToSting method for the class
        /// </summary>
        public override string ToString()
        {
            // Only the constructor and string form are added; all data comes from the HealthEvent
            // base.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
