namespace RcmContract
{
    /// <summary>
    /// Source VM input for setting the AVS failover extended location in on-prem to Azure scenario
    /// </summary>
    public class SourceAgentSetOnPremToAzureAvsFailoverExtendedLocationJobInput
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SourceAgentSetOnPremToAzureAvsFailoverExtendedLocationJobInput()
        {
        }

        /// <summary>
        /// Gets or sets FailoverVmBiosId
        /// </summary>
        public string FailoverVmBiosId { get; set; }

        /// <summary>
        /// Gets or sets FailoverTargetType
        /// </summary>
        public string FailoverTargetType { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Logged through RcmSafeToString; the BIOS id and target type appear in the output.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
