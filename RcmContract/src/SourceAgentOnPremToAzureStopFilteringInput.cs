namespace RcmContract
{
    /// <summary>
    /// Source VM stop filtering operation input for on-prem to Azure scenario.
    /// This is needed to stop monitoring of data writes happening on the memory/disk of source VM.
    /// </summary>
    public class SourceAgentOnPremToAzureStopFilteringInput
    {
        /// <summary>
        /// constructor
        /// </summary>
        public SourceAgentOnPremToAzureStopFilteringInput()
        {
        }

        /// <summary>
        /// Internal id of the disk from which replication is to be disabled
        /// </summary>
        public string SourceDiskId { get; set; }
        
        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Logged through RcmSafeToString; the only field here is the disk id whose filtering
            // is to stop.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
