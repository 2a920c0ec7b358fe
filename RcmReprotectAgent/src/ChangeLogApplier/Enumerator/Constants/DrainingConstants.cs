using static RcmAgentCommonLib.Constants.AgentConstants;

namespace RcmReprotectAgent.ChangeLogApplier.Enumerator.Constants
{
    /// <summary>
    /// This class contains constants for all files which represet applier completess
    /// </summary>
    public class DrainingConstants
    {
        /// <summary>
        /// blob files with name ending with this extension signifies changes are being drained on producer
        /// </summary>
        public const string AgentMonitoringFileExtension = ".mon";
    }
}
