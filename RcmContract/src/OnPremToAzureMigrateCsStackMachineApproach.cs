namespace RcmContract
{
    /// <summary>
    /// Describes the CS stack machine approach.
    /// </summary>
    public enum OnPremToAzureMigrateCsStackMachineApproach
    {
        /// <summary>
        /// Re-sync
        /// </summary>
        Resync, 

        /// <summary>
        /// No-resync
        /// </summary>
        NoResync
    }
}
