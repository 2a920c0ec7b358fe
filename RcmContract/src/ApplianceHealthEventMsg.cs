using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RcmContract
{
    /// <summary>
    /// Wrapper class for sending a group of Appliance Health Events of
    /// the same event severity.
    /// </summary>
    [DataContract]
    public class ApplianceHealthEventMsg
    {
        /// <summary>
        /// Starts empty so callers can append events without creating the list first.
        /// </summary>
        public ApplianceHealthEventMsg()
        {
            // The list type does not check that events share one severity; callers must group
            // them.
            this.ApplianceHealthEvents = new List<ApplianceHealthEvent>();
        }

        /// <summary>
        /// List of appliance health events for the same event severity.
        /// </summary>
        [DataMember]
        public List<ApplianceHealthEvent> ApplianceHealthEvents
        {
            get;
            set;
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
