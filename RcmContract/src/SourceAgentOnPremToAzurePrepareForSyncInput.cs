namespace RcmContract
{
    /// <summary>
    /// Source VM prepare for sync operation input for on-prem to Azure scenario
    /// </summary>
    public class SourceAgentOnPremToAzurePrepareForSyncInput
    {
        /// <summary>
        /// Contructor
        /// </summary>
        public SourceAgentOnPremToAzurePrepareForSyncInput()
        {
        }

        /// <summary>
        /// Gets or sets SourceDiskId
        /// </summary>
        public string SourceDiskId { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Logged through RcmSafeToString; the only field here is the source disk id.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
