/*
 * Adds extension methods on RcmCreds that call the gateway service API, one method per remote
 * operation. Each method casts GatewayServiceApiClient to IContextChannel. It passes that channel,
 * the caller's ClientOperationContext, a lambda wrapping the single remote call, and the creds'
 * RetryPolicy to RcmClientHelper.InvokeService. The methods that return data take their result
 * from InvokeService, and its type is inferred from the lambda. GatewayServiceApiClient is set
 * only by the RcmCreds constructor that takes container, resource and location ids, so creds from
 * the agent constructor hold null here.
 */
using ClientLibHelpers;
using RcmContract;
using System.Collections.Generic;
using System.ServiceModel;

namespace RcmClientLib
{
    public static class RcmGatewayServiceApiClient
    {
        /// <summary>
        /// The lambda captures the input object rather than copying it, so the same instance is
        /// sent each time InvokeService runs the lambda.
        /// </summary>
        public static void RegisterGatewayService(
            this RcmCreds creds,
            RegisterGatewayServiceInput registerGatewayServiceInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.RegisterGatewayService(registerGatewayServiceInput);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// The id is passed to the remote call without any local check, and the details it returns
        /// become the method's result.
        /// </summary>
        public static GatewayServiceDetails GetGatewayService(
            this RcmCreds creds,
            string gatewayServiceId,
            ClientOperationContext operationContext)
        {
            return RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    return creds.GatewayServiceApiClient.GetGatewayService(gatewayServiceId);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// This is the only call here without a request argument, so the lambda captures nothing
        /// but creds.
        /// </summary>
        public static List<GatewayServiceDetails> EnumerateGatewayServices(
            this RcmCreds creds,
            ClientOperationContext operationContext)
        {
            return RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    return creds.GatewayServiceApiClient.EnumerateGatewayServices();
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// This works like RegisterGatewayService but is keyed by id alone. The lambda returns
        /// nothing, so there is no result to pass back.
        /// </summary>
        public static void UnregisterGatewayService(
            this RcmCreds creds,
            string gatewayServiceId,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.UnregisterGatewayService(gatewayServiceId);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// The whole RcmJob object is sent, so the status reported is whatever the caller set on
        /// it.
        /// </summary>
        public static void UpdateJobStatus(
            this RcmCreds creds,
            RcmJob job,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.UpdateJobStatus(job);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// jobId and consumerId are passed to GetJobDetails in that order. Because both are
        /// strings, swapping them would still compile.
        /// </summary>
        public static RcmJob GetJobDetails(
            this RcmCreds creds,
            string jobId,
            string consumerId,
            ClientOperationContext operationContext)
        {
            return RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    return creds.GatewayServiceApiClient.GetJobDetails(jobId, consumerId);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// CompleteResync and SetResyncRequired take gateway input types, while the Cbt-prefixed
        /// methods below each take their own Cbt input type.
        /// </summary>
        public static void CompleteResync(
            this RcmCreds creds,
            CompleteResyncInput completeResyncInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.CompleteResync(completeResyncInput);
                },
                creds.RetryPolicy);
        }

        public static void SetResyncRequired(
            this RcmCreds creds,
            GatewaySetResyncRequiredInput gatewaySetResyncRequiredInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.SetResyncRequired(gatewaySetResyncRequiredInput);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// The input object is passed through unchanged, and the details come back as the remote
        /// call's result.
        /// </summary>
        public static RcmReplicationPairDetails GetReplicationPairDetails(
            this RcmCreds creds,
            GetReplicationPairDetailsInput getReplicationPairDetailsInput,
            ClientOperationContext operationContext)
        {
            return RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    return creds.GatewayServiceApiClient.GetReplicationPairDetails(
                        getReplicationPairDetailsInput);
                },
                creds.RetryPolicy);
        }

        /// <summary>
        /// As in the other Cbt methods, the work is a single remote call with no local checks on
        /// the input.
        /// </summary>
        public static void CbtCompleteInitialReplication(
            this RcmCreds creds,
            CbtCompleteInitialReplicationInput completeInitialReplicationInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.CbtCompleteInitialReplication(completeInitialReplicationInput);
                },
                creds.RetryPolicy);
        }

        public static void CbtSetResyncRequired(
            this RcmCreds creds,
            CbtSetResyncRequiredInput cbtSetResyncRequiredInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.CbtSetResyncRequired(cbtSetResyncRequiredInput);
                },
                creds.RetryPolicy);
        }

        public static void CbtCompleteResync(
            this RcmCreds creds,
            CbtCompleteResyncInput cbtCompleteResyncInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.CbtCompleteResync(cbtCompleteResyncInput);
                },
                creds.RetryPolicy);
        }

        public static void CbtResumeCompleted(
            this RcmCreds creds,
            CbtResumeCompletedInput cbtResumeCompletedInput,
            ClientOperationContext operationContext)
        {
            RcmClientHelper.InvokeService(
                (IContextChannel)creds.GatewayServiceApiClient,
                operationContext,
                () =>
                {
                    creds.GatewayServiceApiClient.CbtResumeCompleted(cbtResumeCompletedInput);
                },
                creds.RetryPolicy);
        }
    }
}
