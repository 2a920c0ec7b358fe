namespace RcmContract
{
    /// <summary>
    /// Describes constants for severity levels
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// Error severity
        /// </summary>
        Error,

        /// <summary>
        /// Warning severity
        /// </summary>
        Warning,

        /// <summary>
        /// Information severity
        /// </summary>
        Information
    }
}
