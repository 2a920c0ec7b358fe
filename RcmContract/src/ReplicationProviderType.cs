namespace RcmContract
{
    /// <summary>
    /// Describes constants for a replication provider type.
    /// </summary>
    public enum ReplicationProviderType
    {
        /// <summary>
        /// Describes an Azure Site Recovery CBT replication provider type.
        /// </summary>
        VMwareCbt
    }
}
