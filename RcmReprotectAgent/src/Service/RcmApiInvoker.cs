/*
 * Wraps two RCM agent API calls, renewing a log container SAS and marking a disk as resync
 * required, behind one pattern. Each method saves the logger's current context and installs a copy
 * with a new client request ID and the machine and disk being handled. It then builds a
 * ClientOperationContext carrying agent headers and calls the static RcmAgentApiClient method with
 * credentials loaded when the invoker was constructed. The saved context is put back in a finally
 * block, so later logging on the caller's thread is unaffected whether the call succeeds or
 * throws.
 */
using ClientLibHelpers;
using LoggerInterface;
using RcmAgentCommonLib.LoggerInterface;
using RcmClientLib;
using RcmContract;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.LoggerInterface;
using System;
using System.Collections.Generic;
using static RcmAgentCommonLib.LoggerInterface.AgentMetrics;

namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Utility class to invoke RcmApis.
    /// </summary>
    public class RcmApiInvoker
    {
        /// <summary>
        /// Holds RCM service credentials.
        /// </summary>
        private RcmCreds rcmCreds;

        /// <summary>
        /// Initializes a new instance of the <see cref="RcmApiInvoker"/> class.
        /// </summary>
        public RcmApiInvoker()
        {
            // Credentials are read once per instance here, and both API methods reuse them.
            rcmCreds = Configurator.Instance.GetRcmCreds();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RcmApiInvoker"/> class.
        /// </summary>
        /// <param name="rcmServiceUri">The RCM service for which client has to be created.</param>
        public RcmApiInvoker(string rcmServiceUri)
        {
            // Same as the default constructor, but asks the configurator for the credentials of
            // the given RCM service URI.
            rcmCreds = Configurator.Instance.GetRcmCreds(rcmServiceUri);
        }

        /// <summary>
        /// Wrapper to invoke RCM API RenewRcmAgentLogStorageTargetSas
        /// </summary>
        public void RenewLogContainerSas(
            string sourceMachineId,
            string diskId)
        {
            // Saved before any change so the finally block can restore the caller's context on
            // every exit path.
            LogContext logContext = Logger.Instance.GetLogContext();

            try
            {
                // Client request ID is reset here, to avoid reusing the caller's client request ID.
                string clientRequestId = logContext.ClientRequestId;
                // Appends a fresh GUID to the caller's ID, so "req1" becomes "req1/<guid>": the
                // call stays traceable to its caller but gets its own ID. A null caller ID yields
                // "/<guid>", since C# concatenation treats null as empty.
                clientRequestId = clientRequestId + "/" + Guid.NewGuid().ToString();
                var activityId = logContext.ActivityId;

                // Copies the caller's fields but swaps in the new request ID and the source
                // machine and disk, so every log line written during this call is tagged with
                // them.
                Logger.Instance.SetLogContext(new LogContext
                {
                    ApplianceId = logContext.ApplianceId,
                    ActivityId = activityId,
                    ClientRequestId = clientRequestId,
                    SubscriptionId = logContext.SubscriptionId,
                    ContainerId = logContext.ContainerId,
                    ResourceId = logContext.ResourceId,
                    ResourceLocation = logContext.ResourceLocation,
                    RcmStampName = logContext.RcmStampName,
                    AgentMachineId = sourceMachineId,
                    DiskId = diskId
                });

                Logger.Instance.LogInfo(CallInfo.Site(),
                    $"Invoking RCM API to renew log storage contaier SAS for machine:'{sourceMachineId}' and disk '{diskId}'.");

                // The request carries the same activity and request IDs as the log context, so
                // agent logs and service-side traces can be matched.
                var clientRequestContext = new ClientOperationContext()
                {
                    ActivityId = activityId.ToString(),
                    ClientRequestId = clientRequestId,
                    UserHeaders = new Dictionary<string, string>
                    {
                        { "x-ms-agent-component-id", ServiceProperties.Instance.ComponentName },
                        { "x-ms-agent-proxy-id", Configurator.Instance.GetConfig().MachineIdentifier },
                        { "x-ms-agent-machine-id", sourceMachineId },
                        { "x-ms-agent-disk-id", diskId }
                    }
                };

                // Any failure surfaces as an exception and goes to the catch below.
                RcmAgentApiClient.AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri(
                    rcmCreds,
                    clientRequestContext);

                Logger.Instance.LogInfo(CallInfo.Site(),
                    $"RCM API invocation to renew log storage container SAS succeeded for machine:'{sourceMachineId}' and disk '{diskId}'.");
            }
            catch (Exception exception)
            {
                Logger.Instance.LogException(CallInfo.Site(),
                    exception,
                    $"RCM API invocation to renew log storage container SAS failed for machine:'{sourceMachineId}' and disk '{diskId}'.");
                // Rethrows with the original stack after logging, and the finally block still
                // runs.
                throw;
            }
            finally
            {
                Logger.Instance.SetLogContext(logContext);
            }
        }

        /// <summary>
        /// Wrapper to invoke RCM API AzureToOnPremSetResyncRequired
        /// </summary>
        public void SetResyncRequired(AzureToOnPremSetResyncRequiredInput input)
        {
            LogContext logContext = Logger.Instance.GetLogContext();

            try
            {
                string clientRequestId = logContext.ClientRequestId;
                clientRequestId = clientRequestId + "/" + Guid.NewGuid().ToString();
                var activityId = logContext.ActivityId;
                // Deserialized inside the try, so a malformed context is logged and rethrown, and
                // the log context is restored.
                var replicationContext = input.DeSerializeReplicationContext();

                // Machine and disk come from the deserialized replication context, not from method
                // parameters.
                Logger.Instance.SetLogContext(new LogContext
                {
                    ApplianceId = logContext.ApplianceId,
                    ActivityId = activityId,
                    ClientRequestId = clientRequestId,
                    SubscriptionId = logContext.SubscriptionId,
                    ContainerId = logContext.ContainerId,
                    ResourceId = logContext.ResourceId,
                    ResourceLocation = logContext.ResourceLocation,
                    RcmStampName = logContext.RcmStampName,
                    AgentMachineId = replicationContext.SourceMachineId,
                    DiskId = replicationContext.SourceDiskId
                });

                // Unlike the SAS renewal, the machine-id header here holds this agent's own
                // identifier, and no disk header is sent.
                var clientRequestContext = new ClientOperationContext()
                {
                    ActivityId = activityId.ToString(),
                    ClientRequestId = clientRequestId,
                    UserHeaders = new Dictionary<string, string>
                    {
                        { "x-ms-agent-machine-id", Configurator.Instance.GetConfig().MachineIdentifier },
                        { "x-ms-agent-component-id", ServiceProperties.Instance.ComponentName }
                    }
                };

                RcmAgentApiClient.AzureToOnPremSetResyncRequired(
                    rcmCreds,
                    input,
                    clientRequestContext);

                Logger.Instance.LogInfo(CallInfo.Site(), "RCM API invocation to set resync required succeeded; client request ID: " +
                    $"'{clientRequestId}', activity ID: '{activityId}'");
            }
            catch (RcmException re) when (re.ErrorCode == "RcmResyncRequestIgnoredSessionIdMismatch")
            {
                // A session ID mismatch is not rethrown: it is logged as an error and reported as
                // an unexpected code path, and the method returns normally to its caller.
                var site = CallInfo.Site();
                var errorMsg = "RCM API invocation to set resync required failed with unexpected error " + re.ErrorCode;
                Logger.Instance.LogError(site, errorMsg);
                LogUnexpectedCodePathHit(site.MethodName, new UnexpectedCodePathHitAnnotationType(site.FilePath,
                    site.LineNumber.ToString(), errorMsg));
            }
            catch (Exception exception)
            {
                // Every other failure is logged with its exception and rethrown to the caller.
                Logger.Instance.LogException(
                    CallInfo.Site(),
                    exception,
                    "RCM API invocation to set resync required failed.");
                throw;
            }
            finally
            {
                // Puts back the context captured at entry, undoing the per-call machine and disk
                // tags.
                Logger.Instance.SetLogContext(logContext);
            }
        }
    }
}
