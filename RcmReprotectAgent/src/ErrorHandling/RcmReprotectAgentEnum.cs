namespace RcmReprotectAgent.ErrorHandling
{
    /// <summary>
    ///   The RcmReprotectAgentEnum
    /// </summary>
    public class RcmReprotectAgentEnum
    {
        /// <summary>
        /// Error severity levels.
        /// </summary>
        public enum ErrorSeverity
        {
            /// <summary>
            /// Severity Error.
            /// </summary>
            Error = 0,

            /// <summary>
            /// Severity Warning.
            /// </summary>
            Warning = 1,

            /// <summary>
            /// Severity Information.
            /// </summary>
            Information = 2
        }

        /// <summary>
        /// Error tag category.
        /// </summary>
        public enum ErrorTagCategory
        {
            /// <summary>
            /// Client error
            /// </summary>
            ClientError = 0,

            /// <summary>
            /// system error
            /// </summary>
            SystemError = 1
        }
        
        /// <summary>
        /// Disk Health issue code.
        /// </summary>
        public enum DiskHealthIssueCode
        {
            /// <summary>
            /// RPO threshold violated.
            /// </summary>
            RpoThresholdViolatedCritical = 0,

            /// <summary>
            /// RPO threshold violated.
            /// </summary>
            RpoThresholdViolatedWarning = 1
        }
    }
}
