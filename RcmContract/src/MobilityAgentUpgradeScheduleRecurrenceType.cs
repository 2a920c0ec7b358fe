namespace RcmContract
{
    /// <summary>
    /// Describes constants for Mobility agent upgrade schedule frequency
    /// </summary>
    public enum MobilityAgentUpgradeScheduleRecurrenceType
    {
        /// <summary>
        /// Daily frequency
        /// </summary>
        Daily,

        /// <summary>
        /// Weekly frequency
        /// </summary>
        Weekly,

        /// <summary>
        /// Monthly frequency
        /// </summary>
        Monthly,

        /// <summary>
        /// Yearly frequency
        /// </summary>
        Yearly
    }
}
