/*
 * Translates RCM component identifiers, given as enum values or names, into monitoring message
 * sources and into two readable labels, one for the portal and one for the installed service. Each
 * enum overload passes the member name to its string overload, so one table per conversion serves
 * both. The source conversion throws NotImplementedException for an unmatched name. The two label
 * lookups return the input name unchanged, so they never throw.
 */
using System;
using Microsoft.RecoveryServices.RecoveryProviderService.Constants;

namespace RcmContract
{
    /// <summary>
    /// Rcm component identifier extensions.
    /// </summary>
    public static class RcmComponentIdentifierExtensions
    {
        /// <summary>
        /// To ToMonitoringMsgSource
        /// </summary>
        public static MonitoringMsgEnum.MonitoringMessageSource ToMonitoringMsgSource(this RcmEnum.RcmComponentIdentifier componentEnum)
        {
            // Relies on Enum.ToString giving the member name, so ProtSvc becomes "ProtSvc" and
            // then matches its case below.
            return ToMonitoringMsgSource(componentEnum.ToString());
        }

        /// <summary>
        /// To ToMonitoringMsgSource
        /// </summary>
        public static MonitoringMsgEnum.MonitoringMessageSource ToMonitoringMsgSource(this string componentName)
        {
            // Matching is ordinal and case-sensitive, so "processserver" falls to the default and
            // throws.
            switch (componentName)
            {
                case "ReprotectAgent":
                    return MonitoringMsgEnum.MonitoringMessageSource.ReprotectAgent;

                case "OnPremToAzureReplicationAgent":
                    return MonitoringMsgEnum.MonitoringMessageSource.OnPremToAzureReplicationAgent;

                case "ProcessServer":
                    return MonitoringMsgEnum.MonitoringMessageSource.ProcessServer;

                case "Mars":
                    return MonitoringMsgEnum.MonitoringMessageSource.Mars;

                case "PushInstallService":
                    return MonitoringMsgEnum.MonitoringMessageSource.PushInstallService;

                case "RcmProxy":
                    return MonitoringMsgEnum.MonitoringMessageSource.RcmProxy;

                case "GatewayService":
                    return MonitoringMsgEnum.MonitoringMessageSource.GatewayService;

                // Reverses the one renamed pairing in MonitoringMessageSourceExtensions: the
                // component ProtSvc becomes the source ProtectionService, so ProtSvc survives a
                // round trip through both conversions.
                case "ProtSvc":
                    return MonitoringMsgEnum.MonitoringMessageSource.ProtectionService;

                case "SourceAgent":
                    return MonitoringMsgEnum.MonitoringMessageSource.SourceAgent;
                    
                // Rcm has a case here but none in MonitoringMessageSourceExtensions, so converting
                // this result back to a component identifier throws.
                case "Rcm":
                    return MonitoringMsgEnum.MonitoringMessageSource.Rcm;

                // An identifier name with no case, or null, ends up here and throws rather than
                // mapping to a fallback source.
                default:
                    throw new NotImplementedException(string.Format("Forgot to add conversion logic for '{0}'.",
                        componentName));
            }
        }

        /// <summary>
        /// To component portal name
        /// </summary>
        public static string ToComponentPortalName(this RcmEnum.RcmComponentIdentifier componentEnum)
        {
            // Delegates by member name, so the enum and string overloads always agree.
            return ToComponentPortalName(componentEnum.ToString());
        }

        /// <summary>
        /// To component portal name
        /// </summary>
        public static string ToComponentPortalName(this string componentName)
        {
            // The initial empty string is always overwritten, since every branch, the default
            // included, assigns a value.
            string componentPortalName = string.Empty;
            switch (componentName)
            {
                case "ProcessServer":
                    componentPortalName = "Process server";
                    break;

                case "ReprotectAgent":
                    componentPortalName = "Re-protection server";
                    break;

                case "OnPremToAzureReplicationAgent":
                    componentPortalName = "Replication service";
                    break;

                case "PushInstallService":
                    componentPortalName = "Push installation service";
                    break;

                case "RcmProxy":
                    componentPortalName = "Proxy server";
                    break;

                case "Mars":
                    componentPortalName = "Recovery services agent";
                    break;

                // Unlisted names such as GatewayService or SourceAgent pass through unchanged, and
                // a null name returns null.
                default:
                    componentPortalName = componentName;
                    break;
            }

            return componentPortalName;
        }

        /// <summary>
        /// To component service name
        /// </summary>
        public static string ToComponentServiceName(this RcmEnum.RcmComponentIdentifier componentEnum)
        {
            return ToComponentServiceName(componentEnum.ToString());
        }

        /// <summary>
        /// To component service name
        /// </summary>
        public static string ToComponentServiceName(this string componentName)
        {
            // Uses the same fallback as the portal lookup but with fuller labels; for example,
            // ProcessServer becomes "Process Server" here and "Process server" in the portal
            // lookup.
            string componentServiceName = string.Empty;
            switch (componentName)
            {
                case "ProcessServer":
                    componentServiceName = "Process Server";
                    break;

                case "ReprotectAgent":
                    componentServiceName = "Microsoft Azure to On-Premise Reprotect Agent";
                    break;

                case "OnPremToAzureReplicationAgent":
                    componentServiceName = "Microsoft On-Premise to Azure Replication agent";
                    break;

                case "PushInstallService":
                    componentServiceName = "Microsoft Azure Push Install Agent";
                    break;

                case "RcmProxy":
                    componentServiceName = "Microsoft Azure RCM Proxy Agent";
                    break;

                case "Mars":
                    componentServiceName = "Microsoft Azure Recovery Services Agent";
                    break;

                // ProtSvc, GatewayService and any other unlisted name come back as given.
                default:
                    componentServiceName = componentName;
                    break;
            }

            return componentServiceName;
        }
    }
}
