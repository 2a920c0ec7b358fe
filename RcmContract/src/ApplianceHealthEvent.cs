using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Type used for publishing appliance health events .
    /// These health events will be consumed by CE and will be used to
    /// raise alerts , action logs  & send email notifications to external events.
    /// </summary>
    [DataContract]
    public class ApplianceHealthEvent : HealthEvent
    {
        /// <summary>
        /// Adds no fields; every value is passed straight to the HealthEvent base.
        /// </summary>
        public ApplianceHealthEvent(
            string eventCode,
            string eventSeverity,
            string eventSource,
            long eventTime,
            Dictionary<string, string> messageParams) : base(eventCode, eventSeverity, eventSource, eventTime, messageParams)
        {
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
