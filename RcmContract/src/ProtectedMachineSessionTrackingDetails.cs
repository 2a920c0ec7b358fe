using System;

namespace RcmContract
{
    /// <summary>
    /// Per protected machine sync state; both times are read from the agent's own clock, not the
    /// service's.
    /// </summary>
    public class ProtectedMachineSessionTrackingDetails
    {
        /// <summary>
        /// Settings sync tracking id for protected machine.
        /// </summary>
        public string ChangeTrackingId
        {
            get;
            set;
        }

        /// <summary>
        /// Guid that represents session for each protected machine .
        /// Used by service to detect dupicate non-initial settings
        /// sync request and serve out settings present in those request.
        /// </summary>
        public string SessionId
        {
            get;
            set;
        }

        /// <summary>
        /// Settings version stamped for protected machine.
        /// </summary>
        public string SettingsVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Time at which latest successful response carrying settings for
        /// this protected machine is received by CX agent.
        /// DateTime model i.e UtcNow from a client local machine's clock is
        /// used to record this value.
        /// </summary>
        public DateTime ReplicationSettingsLastSentTimeUtc
        {
            // Non-nullable, so an entry that was never filled reports DateTime.MinValue rather
            // than null.
            get;
            set;
        }

        /// <summary>
        /// Time at which CX agent was allowed to renew certain secrets
        /// that has a validity period attached to them.
        /// Example - SAS uri
        /// DateTime model i.e UtcNow from a client local machine's clock is used to 
        /// record this value.
        /// </summary>
        public DateTime SettingsRenewalTimeUtc
        {
            // Also non-nullable; a default value reads as a renewal time far in the past.
            get;
            set;
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
