namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Rpo Lag Details
    /// </summary>
    public class RpoLagDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RpoLagDetails"/> class.
        /// </summary>
        public RpoLagDetails()
        {
        }

        /// <summary>
        /// Gets or sets the Rpo in minutes
        /// </summary>
        public double RpoInMinutes { get; set; }

        /// <summary>
        /// Gets or sets the time elaped in minutes since after the last sync
        /// </summary>
        public double TimeElapsedInMinutesSinceLastSync { get; set; }

        /// <summary>
        /// Gets or sets the maximum permissible rpo lag percentage
        /// </summary>
        public int MaxPermissibleRpoLagPercentage { get; set; }
    }
}
