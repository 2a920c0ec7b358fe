namespace RcmContract
{
    /// <summary>
    /// Complete sync request input for OnPremToAzure scenario.
    /// </summary>
    public class OnPremToAzureCompleteSyncInput : SourceAgentCompleteSyncInputBase
    {
        /// <summary>
        /// constructor
        /// </summary>
        public OnPremToAzureCompleteSyncInput()
        {
        }

        /// <summary>
        /// Component which encountered the error.
        /// Optional; used in prepare cutover only.
        /// </summary>
        public string ErrorReportingComponent { get; set; }
        
        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Uses the safe string form of this derived type, so members inherited from the base
            // input appear in the log output as well.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
