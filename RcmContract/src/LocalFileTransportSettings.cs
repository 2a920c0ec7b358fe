namespace RcmContract
{
    /// <summary>
    /// Local folder destinations; nothing here is treated as a secret.
    /// </summary>
    public class LocalFileTransportSettings
    {
        /// <summary>
        /// Log root folder.
        /// </summary>
        public string LogRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Telemetry root folder.
        /// </summary>
        public string TelemetryRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Get the string associated with the object.
        /// </summary>
        /// <returns>The string associated with the object.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
