/*
 * Turns any exception into an RcmAgentError for reporting, and checks whether an exception calls
 * for a manual or an automatic resync. ToRcmAgentError takes one of three paths by exception type.
 * In the two agent-exception paths it asks the exception for localized text in the requested
 * language. It wraps anything unrecognised in an RcmReprotectAgentException, so every error
 * carries a code. The two resync checks share one pattern: search for an
 * RcmReprotectAgentException whose code name is listed, then fall back to an RcmAgentException.
 * The two private static name lists drive these checks and are only read here.
 */
using RcmAgentCommonLib.ErrorHandling;
using RcmClientLib;
using System.Collections.Generic;

namespace RcmReprotectAgent.ErrorHandling
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Code names that make IsManualResyncException return true. Entries are compared with
        /// ErrorCode.ToString(), so each must equal an enum member name exactly, including case. No
        /// name appears both here and in autoResyncErrorCodes, so one code never counts as both
        /// kinds.
        /// </summary>
        private static List<string> manualResyncErrorCodes = new List<string>
        {
            "ListBlobsEnumerationFailedStorageAccountMissing",
            "TargetDeviceMissing",
            "WriteExceedsTargetDiskCapacity"
        };

        /// <summary>
        /// Code names that make IsAutoResyncException return true. They are matched the same way as
        /// the manual list, against the code of either exception type.
        /// </summary>
        private static List<string> autoResyncErrorCodes = new List<string>
        {
            "DifferentialFileNameParsingFailed",
            "DifferentialFileParsingFailed",
            "ListBlobsEnumerationFailedStorageContainerMissing",
            "ChangeRecordDataIntegrityValidationFailed",
            "ChangeRecordEmpty",
            "ChangeRecordNotInSequence",
            "DiffPriorToProcessedFile",
            "MissingDifferentialSyncFiles",
            "OutofOrderDifferrentialDueToS2CommitFailure",
            "ResyncRequiredBySourceAgent",
            "ResyncRequiredGenericError",
            "ResyncRequiredUnknownReason",
            "SlowReplication",
            "TargetDiskIsOnline",
            "WriteExceedsSourceDiskCapacity"
        };

        /// <summary>
        /// Builds the outgoing error record for ex. acceptLanguage picks the culture of the
        /// message, causes and action in the two agent-exception branches, while an RcmException
        /// supplies its own text through ToRcmError.
        /// </summary>
        public static RcmAgentError ToRcmAgentError(this System.Exception ex, string acceptLanguage)
        {
            RcmAgentError rcmAgentError;

            // Branch order matters: an exception is tested as RcmException first. Only this branch
            // marks the error as a client error and keeps the original exception on the record.
            if (ex is RcmException)//RcmClient Exception
            {
                var rcmException = (RcmException)ex;
                var rcmError = rcmException.ToRcmError();

                rcmAgentError = new RcmAgentError(
                     rcmError.ErrorCode,
                     rcmError.Message,
                     rcmError.PossibleCauses,
                     rcmError.RecommendedAction,
                     rcmError.ErrorSeverity,
                     rcmError.ErrorCategory,
                     rcmError.IsRetryableError,
                     rcmError.MessageParameters,
                     isClientError: true,
                     originalException: rcmException);
            }
            else if (ex is RcmAgentException)
            {
                var rcmAgentException = (RcmAgentException)ex;
                var errorSeverity = rcmAgentException.GetErrorSeverity();
                var errorCategory = rcmAgentException.GetErrorCategory();
                var errorMessage = rcmAgentException.GetErrorMessage(acceptLanguage);
                var possibleCauses = rcmAgentException.GetPossibleCauses(acceptLanguage);
                var recommendedAction = rcmAgentException.GetRecommendedAction(acceptLanguage);

                // The code is sent as its enum name, and retryability comes from the client
                // library's rule applied to this exception.
                rcmAgentError = new RcmAgentError(
                    rcmAgentException.ErrorCode.ToString(),
                    errorMessage,
                    possibleCauses,
                    recommendedAction,
                    errorSeverity,
                    errorCategory,
                    isRetryableError: RcmClientLib.ExceptionExtensions.IsRetryableClientException(rcmAgentException),
                    messageParameters: rcmAgentException.MessageParameters);
            }
            else
            {
                // An RcmReprotectAgentException is used as is; anything else is wrapped with the
                // UnhandledException code so the same lookups apply. The wrapper has no message
                // parameters, so any placeholders in that code's texts are replaced with empty
                // text.
                var genericException = ex as RcmReprotectAgentException;
                if (genericException == null)
                {
                    genericException = new RcmReprotectAgentException(ex, RcmReprotectAgentErrorCode.UnhandledException);
                }

                var errorSeverity = genericException.GetErrorSeverity();
                var errorCategory = genericException.GetErrorCategory();
                var errorMessage = genericException.GetErrorMessage(acceptLanguage);
                var possibleCauses = genericException.GetPossibleCauses(acceptLanguage);
                var recommendedAction = genericException.GetRecommendedAction(acceptLanguage);

                rcmAgentError = new RcmAgentError(
                    genericException.ErrorCode.ToString(),
                    errorMessage,
                    possibleCauses,
                    recommendedAction,
                    errorSeverity,
                    errorCategory,
                    isRetryableError: RcmClientLib.ExceptionExtensions.IsRetryableClientException(genericException),
                    messageParameters: genericException.MessageParameters);
            }

            return rcmAgentError;
        }

        /// <summary>
        /// Returns the first manual-resync cause the helper finds in ex through
        /// manualResyncException, or false with a null out value. The reprotect-agent type is
        /// searched first, so when both kinds would match, that one is reported.
        /// </summary>
        public static bool IsManualResyncException(this System.Exception ex, out System.Exception manualResyncException)
        {
            bool isManualResyncException = false;
            manualResyncException = null;

            var agentEx =
                RcmCommonUtils.RcmExceptionHelpers
                .FindFirstExceptionOfType<RcmReprotectAgentException>(
                    ex,
                    (eachAgentEx)
                        => manualResyncErrorCodes.Contains(eachAgentEx.ErrorCode.ToString()));

            if (agentEx != null)
            {
                isManualResyncException = true;
                manualResyncException = agentEx;
            }
            else
            {
                var rcmAgentEx =
                    RcmCommonUtils.RcmExceptionHelpers
                    .FindFirstExceptionOfType<RcmAgentException>(
                        ex,
                        (eachRcmAgentEx)
                            => manualResyncErrorCodes.Contains(eachRcmAgentEx.ErrorCode.ToString()));

                if (rcmAgentEx != null)
                {
                    isManualResyncException = true;
                    manualResyncException = rcmAgentEx;
                }
            }

            return isManualResyncException;
        }

        /// <summary>
        /// Same search as IsManualResyncException but against autoResyncErrorCodes. A code named in
        /// neither list leaves both checks false.
        /// </summary>
        public static bool IsAutoResyncException(this System.Exception ex, out System.Exception autoResyncException)
        {
            bool isAtuoResyncException = false;
            autoResyncException = null;

            var agentEx =
                RcmCommonUtils.RcmExceptionHelpers
                .FindFirstExceptionOfType<RcmReprotectAgentException>(
                    ex,
                    (eachAgentEx)
                        => autoResyncErrorCodes.Contains(eachAgentEx.ErrorCode.ToString()));

            if (agentEx != null)
            {
                isAtuoResyncException = true;
                autoResyncException = agentEx;
            }
            else
            {
                var rcmAgentEx =
                    RcmCommonUtils.RcmExceptionHelpers
                    .FindFirstExceptionOfType<RcmAgentException>(
                        ex,
                        (eachRcmAgentEx)
                            => autoResyncErrorCodes.Contains(eachRcmAgentEx.ErrorCode.ToString()));

                if (rcmAgentEx != null)
                {
                    isAtuoResyncException = true;
                    autoResyncException = rcmAgentEx;
                }
            }

            return isAtuoResyncException;
        }
    }
}
