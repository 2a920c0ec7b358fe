namespace RcmContract
{
    /// <summary>
    /// Contains version constants.
    /// </summary>
    public static class ReplicationSettingsVersion
    {
        /// <summary>
        /// Gets current version.
        /// </summary>
        public const string Version = "1.0";
    }
}
