namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureMultiVmConsistencyParticipatingNode
    /// </summary>
    public class OnPremToAzureMultiVmConsistencyParticipatingNode
    {
        /// <summary>
        /// constructor
        /// </summary>
        public OnPremToAzureMultiVmConsistencyParticipatingNode()
        {
        }

        /// <summary>
        /// Id of the participants in the multi vm consistencu group.
        /// This is replication pair id for on-premises VMs being replicated using Process Server.
        /// For V2A, this is the app instance Id of the VM.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Name of the participants in the multi vm consistencu group.
        /// This is protection pair name for on-premises VMs being replicated using Process Server.
        /// For V2A, this is the app instance Id of the VM.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Certificate thumbprint of the participants in the multi vm consistency group.
        /// Mandatory for on-premises VM being replicated using Process Server.
        /// Not applicable for other scenarios.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        public override string ToString()
        {
            // The string form goes through RcmSafeToString, so logging this node never prints raw
            // fields directly; a new secret-bearing member must be handled by that routine.
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
