using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Folders to clean up on the process server when protection is disabled for one source
    /// machine.
    /// </summary>
    public class ProcessServerPrepareForDisableProtectionInput
    {
        public ProcessServerPrepareForDisableProtectionInput()
        {
            // Both lists start empty, so having nothing to clean up is an empty list, never null.
            this.LogFoldersToCleanup = new List<string>();
            this.TelemetryFoldersToCleanup = new List<string>();
        }

        /// <summary>
        /// Source machine Id.
        /// </summary>
        public string SourceMachineId
        {
            get;
            set;
        }

        /// <summary>
        /// log folders to be included which needs to be cleaned up.
        /// </summary>
        public List<string> LogFoldersToCleanup
        {
            get;
            set;
        }

        /// <summary>
        /// Telemetry Folders to be included which needs to be cleaned up.
        /// </summary>
        public List<string> TelemetryFoldersToCleanup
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
