/*
 * Holds the error code, user-action flag and message parameters that describe why a resync is
 * needed, and converts the code into the matching RcmReprotectAgentException when thrown.
 */
using RcmContract;
using RcmReprotectAgent.ErrorHandling;
using System.Collections.Generic;

namespace RcmReprotectAgent.Service
{
    public class ResyncRequiredDetails
    {
        public ResyncRequiredDetails(
            string errorCode,
            bool isUserActionRequired = false,
            Dictionary<string, string> messageParams = null)
        {
            this.ErrorCode = errorCode;
            this.IsUserActionRequired = isUserActionRequired;
            // A null argument becomes an empty dictionary, so MessageParams is never null once
            // constructed.
            this.MessageParams = messageParams ?? new Dictionary<string, string>();
        }

        public string ErrorCode { get; }

        public bool IsUserActionRequired { get; }

        public Dictionary<string, string> MessageParams { get; }

        /// <summary>
        /// Every path ends in a throw, so a call never returns normally.
        /// </summary>
        public void ThrowResyncRequiredException()
        {
            // Matching is exact and case-sensitive; any other code, including null or a
            // differently cased name, falls to the generic resync error.
            switch (ErrorCode)
            {
                case "MissingDifferentialSyncFiles":
                    throw RcmReprotectAgentException.MissingDifferentialSyncFiles();
                case "DiffPriorToProcessedFile":
                    throw RcmReprotectAgentException.DiffPriorToProcessedFile();
                case "OutofOrderDifferrentialDueToS2CommitFailure":
                    throw RcmReprotectAgentException.OutofOrderDifferrentialDueToS2CommitFailure();
                case "ResyncRequiredBySourceAgent":
                    throw RcmReprotectAgentException.ResyncRequiredBySourceAgent();
                case "SlowReplication":
                    throw RcmReprotectAgentException.SlowReplication();
                default:
                    throw RcmReprotectAgentException.ResyncRequiredGenericError();
            }
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
