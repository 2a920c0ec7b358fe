namespace RcmContract
{
    /// <summary>
    /// Reconfigure mobility agent operation input used to switch from one appliance to other.
    /// </summary>
    public class SourceAgentOnPremToAzureSwitchApplianceInput
    {
        /// <summary>
        /// constructor
        /// </summary>
        public SourceAgentOnPremToAzureSwitchApplianceInput()
        {
        }

        /// <summary>
        /// Control path transport settings such as hostname, port, etc.
        /// </summary>
        public RcmProxyTransportSettings ControlPathTransportSettings { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // Transport settings such as hostname and port go through RcmSafeToString, so any
            // secret inside them relies on that routine to be removed.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
