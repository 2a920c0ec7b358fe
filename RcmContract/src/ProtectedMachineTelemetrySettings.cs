namespace RcmContract
{
    /// <summary>
    /// Per protected machine telemetry location; nothing here is redacted from text output.
    /// </summary>
    public class ProtectedMachineTelemetrySettings
    {
        /// <summary>
        /// Folder path to log files.
        /// </summary>
        public string TelemetryFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Source machine bios id.
        /// </summary>
        public string SourceMachineBiosId
        {
            get;
            set;
        }

        /// <summary>
        /// Override base method.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
