/*
 * Maps a monitoring message source, given as an enum value or as its name, to the matching RCM
 * component identifier. The enum overload passes the value's name to the string overload, so both
 * follow one case-sensitive table. A name with no case throws NotImplementedException instead of
 * returning a default.
 */
using System;
using Microsoft.RecoveryServices.RecoveryProviderService.Constants;

namespace RcmContract
{

    /// <summary>
    /// Monitoring message source extensions.
    /// </summary>
    public static class MonitoringMessageSourceExtensions
    {
        /// <summary>
        /// Converts to Rcm component identifier.
        /// </summary>
        public static RcmEnum.RcmComponentIdentifier ToRcmComponentIdentifier(
            this MonitoringMsgEnum.MonitoringMessageSource monitoringMsgSource)
        {
            // Enum.ToString yields the member name, so ProcessServer becomes "ProcessServer"; a
            // value with no named member yields digits and throws below.
            return ToRcmComponentIdentifier(monitoringMsgSource.ToString());
        }

        /// <summary>
        /// Converts to Rcm component identifier.
        /// </summary>
        public static RcmEnum.RcmComponentIdentifier ToRcmComponentIdentifier(this string monitoringMsgSource)
        {
            switch (monitoringMsgSource)
            {
                case "GatewayService":
                    return RcmEnum.RcmComponentIdentifier.GatewayService;

                case "ProtectionService":
                    // This is the only case where the names differ: the source ProtectionService
                    // maps to the component ProtSvc.
                    return RcmEnum.RcmComponentIdentifier.ProtSvc;

                case "SourceAgent":
                    return RcmEnum.RcmComponentIdentifier.SourceAgent;

                case "ReprotectAgent":
                    return RcmEnum.RcmComponentIdentifier.ReprotectAgent;

                case "ProcessServer":
                    return RcmEnum.RcmComponentIdentifier.ProcessServer;

                case "RcmProxy":
                    return RcmEnum.RcmComponentIdentifier.RcmProxy;

                case "OnPremToAzureReplicationAgent":
                    return RcmEnum.RcmComponentIdentifier.OnPremToAzureReplicationAgent;

                case "PushInstallService":
                    return RcmEnum.RcmComponentIdentifier.PushInstallService;

                case "Mars":
                    return RcmEnum.RcmComponentIdentifier.Mars;

                default:
                    // A null input also ends up here, and the message then shows empty quotes.
                    throw new NotImplementedException(string.Format("Forgot to add conversion logic for '{0}'.",
                        monitoringMsgSource));
            }
        }
    }
}
