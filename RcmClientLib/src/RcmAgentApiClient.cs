/*
 * Extension methods that each run one reprotect agent operation through
 * RcmClientHelper.InvokeService, using the creds' AgentClient both as the channel that carries the
 * call's headers and as the target of the call. Each call gets the context's activity id, client
 * request id and user headers on its HTTP request, and an error answer with an RcmError body comes
 * back as RcmException. Retries follow creds.RetryPolicy: with RetryCount 2 and a five-second
 * interval, a call that keeps failing with a retryable error runs three times, with ten seconds of
 * waiting, before the last error is thrown.
 */
using ClientLibHelpers;
using RcmContract;
using System.ServiceModel;

namespace RcmClientLib
{
    /// <summary>
    /// Extension methods on RcmCreds for the agent API calls of the reprotect agent; the creds
    /// must come from the agent constructor, which sets up AgentClient.
    /// </summary>
    public static class RcmAgentApiClient
    {
        /// <summary>
        /// A second registration of the same id fails with RcmException
        /// "ApplianceComponentAlreadyRegistered".
        /// </summary>
        public static void RegisterReprotectAgent(
            this RcmCreds creds,
            RegisterReprotectAgentInput input,
            ClientOperationContext operationContext)
        {
            // A retry runs the same registration again, so if an attempt reached the service but
            // its answer was lost to a timeout, the next attempt can meet the already-registered
            // error above.
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.RegisterReprotectAgent(input);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// As in every method here, AgentClient is cast to IContextChannel before the retry loop
        /// starts, so a client that is not a channel fails once with InvalidCastException and is
        /// not retried.
        /// </summary>
        public static void ModifyReprotectAgent(
            this RcmCreds creds,
            ModifyReprotectAgentInput input,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.ModifyReprotectAgent(input);
                },
                creds.RetryPolicy);
        }

        public static void UnregisterReprotectAgent(
            this RcmCreds creds,
            string agentId,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.UnregisterReprotectAgent(agentId);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// The only call here with a result: the generic InvokeService returns the value of the
        /// first attempt that does not throw, and failed attempts leave nothing behind.
        /// </summary>
        public static ReprotectAgentSettings GetReprotectAgentSettings(
            this RcmCreds creds,
            GetReprotectAgentSettingsInput input,
            ClientOperationContext operationContext)
        {
            return RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    return creds.AgentClient.GetReprotectAgentSettings(input);
                },
                creds.RetryPolicy);
        }

        public static void AzureToOnPremSetResyncRequired(
            this RcmCreds creds,
            AzureToOnPremSetResyncRequiredInput input,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.AzureToOnPremSetResyncRequired(input);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// The machine and disk whose log container SAS is renewed travel in the context's
        /// user headers (x-ms-agent-machine-id, x-ms-agent-disk-id).
        /// </summary>
        public static void AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri(
            this RcmCreds creds,
            ClientOperationContext operationContext)
        {
            // No argument is sent, so the headers carry the whole request; InvokeService sets
            // UserHeaders after the activity and client request id headers, so a user header with
            // either of those names replaces the context's value.
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri();
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// A retry sends the message again, so a message whose first send reached the service but
        /// lost its reply can arrive twice.
        /// </summary>
        public static void SendMonitoringMessage(
            this RcmCreds creds,
            SendMonitoringMessageInput input,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.AgentClient,
                operationContext,
                () =>
                {
                    creds.AgentClient.SendMonitoringMessage(input);
                },
                creds.RetryPolicy);
        }
    }
}
