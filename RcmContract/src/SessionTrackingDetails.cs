using System;
using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Settings-sync session state kept by a CX agent across modify settings calls, one entry per
    /// protected source machine.
    /// </summary>
    public class SessionTrackingDetails
    {
        public SessionTrackingDetails()
        {
            // Each instance starts with a fresh session id, so a new object is never taken for an
            // earlier session.
            this.SessionId = Guid.NewGuid().ToString();
            // Starts empty rather than null so callers can add machines without a null check.
            this.SessionDetails = new Dictionary<string, ProtectedMachineSessionTrackingDetails>();
        }

        /// <summary>
        /// Component overall session id.
        /// </summary>
        public string SessionId
        {
            get;
            set;
        }

        /// <summary>
        /// Per source machine details of associate session details.
        ///
        ///  (key,value) -> (SourceGuid, ProtectedMachineSessionTrackingDetails).
        /// </summary>
        public Dictionary<string, ProtectedMachineSessionTrackingDetails> SessionDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the last known stored time from latest successful response that is received by
        /// modify setttings API handler running CX agents. We store this time in client/agent's local
        /// clock, that is, the time read of DateTime.UtcNow from client/agent's local clock. This time
        /// is sent in the subsequent modify setttings request to service running on service appliance 
        /// to relay in which it is missed the response from.
        /// </summary>
        public DateTime? LastSuccessfulResponseReceivedByClientTimeUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Text output goes through the shared safe formatter; this type adds no redaction of its
        /// own.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
