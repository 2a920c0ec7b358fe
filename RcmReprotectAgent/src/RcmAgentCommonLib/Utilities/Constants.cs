/*
 * Holds string constants for the agent. Most are justification texts given to code-analysis
 * suppressions; the last, FinalReplicationCycle, is a plain name used as a value rather than a
 * justification.
 */
namespace RcmAgentCommonLib.Utilities
{
    /// <summary>
    /// Justifications of the code-analysis suppressions.
    /// </summary>
    public static class Constants
    {
        public const string ClassNecessarilyCoupled = "The class is necessarily coupled.";

        public const string GeneralCatchClauseAllowed = "All exceptions are caught and logged.";

        public const string AboveAverageComplexityAllowed = "The complexity is needed.";

        public const string AboveAverageComplexityAllowedAfterJustification = "The complexity is needed, as the comments explain.";

        public const string OsTypeReceivedWillNeverBeNull = "RCM always sends the OS type.";

        /// <summary>
        /// Its value is the same as its own name.
        /// </summary>
        public const string FinalReplicationCycle = "FinalReplicationCycle";
    }
}
