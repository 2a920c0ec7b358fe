namespace RcmContract
{
    public class RcmEnum
    {
        public enum RcmComponentIdentifier
        {
            GatewayService,
            ProtSvc,
            SourceAgent,
            ReprotectAgent,
            ProcessServer,
            RcmProxy,
            OnPremToAzureReplicationAgent,
            PushInstallService,
            Mars
        }
    }

    public class RcmActionEnum
    {
        /// <summary>
        /// Names as the served settings' ActionType holds them; DrainLogs is the same value as
        /// ReprotectDrainLogs.
        /// </summary>
        public enum ReprotectAgentReplicationActionType
        {
            ReprotectDrainLogs,
            ReprotectSync,
            DrainLogs = ReprotectDrainLogs
        }
    }

    /// <summary>
    /// Values of AzureToOnPremFinalReplicationApplyDetails.Status.
    /// </summary>
    public static class FinalReplicationCycleStatus
    {
        public const string Succeeded = "Succeeded";
        public const string Failed = "Failed";
    }

    /// <summary>
    /// Values of AzureToOnPremFinalReplicationApplyDetails.FailureReason.
    /// </summary>
    public static class FinalReplicationCycleError
    {
        public const string BookmarkReceivedInNonWriteOrderMode = "BookmarkReceivedInNonWriteOrderMode";
        public const string BookmarkDropped = "BookmarkDropped";
    }
}

namespace Microsoft.RecoveryServices.RecoveryProviderService.Constants
{
    public static class RcmWebRoleConstants
    {
        /// <summary>
        /// Element that WCF's raw encoder takes as the raw body.
        /// </summary>
        public const string RawFormat = "Binary";
    }
}
