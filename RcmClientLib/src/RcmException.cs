/*
 * Carries an RCM service error as an exception. The constructor passes an RcmError's common fields
 * and the HTTP status code to the base ClientLibException. It keeps the RCM-specific fields,
 * including the component-reported error details, as read-only properties. ToRcmError rebuilds an
 * RcmError from them, and ToString hands formatting to RcmDataContractUtils.
 */
using ClientLibHelpers;
using RcmContract;
using System;
using System.Collections.Generic;
using System.Net;

namespace RcmClientLib
{
    [Serializable]
    public class RcmException : ClientLibException
    {
        /// <summary>
        /// rcmError is dereferenced while the base arguments are computed, so it must not be null.
        /// Its common fields and the status code go to the base; the remaining fields are copied
        /// below.
        /// </summary>
        public RcmException(
            RcmError rcmError,
            HttpStatusCode httpResponseStatusCode,
            Exception innerException = null)
            : base(
                  rcmError.Message,
                  rcmError.ErrorCode,
                  rcmError.PossibleCauses,
                  rcmError.RecommendedAction,
                  rcmError.ActivityId,
                  httpResponseStatusCode,
                  rcmError.IsRetryableError,
                  innerException)
        {
            this.ErrorCategory = rcmError.ErrorCategory;
            this.ErrorSeverity = rcmError.ErrorSeverity;
            // The dictionaries are stored by reference, so later changes to the RcmError's
            // MessageParameters or ComponentErrorMessageParameters also show through this
            // exception.
            this.MessageParameters = rcmError.MessageParameters;
            this.IsComponentReportedError = rcmError.IsComponentReportedError;
            this.ComponentId = rcmError.ComponentId;
            this.ConsumerId = rcmError.ConsumerId;
            this.ComponentErrorCode = rcmError.ComponentErrorCode;
            this.ComponentErrorMessage = rcmError.ComponentErrorMessage;
            this.ComponentErrorSeverity = rcmError.ComponentErrorSeverity;
            this.ComponentErrorPossibleCauses = rcmError.ComponentErrorPossibleCauses;
            this.ComponentErrorRecommendedAction = rcmError.ComponentErrorRecommendedAction;
            this.ComponentErrorMessageParameters = rcmError.ComponentErrorMessageParameters;
        }

        public string ErrorCategory { get; }

        public string ErrorSeverity { get; }

        public Dictionary<string, string> MessageParameters { get; }

        public bool IsComponentReportedError { get; }

        public string ComponentId { get; }

        public string ConsumerId { get; }

        public string ComponentErrorCode { get; }

        public string ComponentErrorMessage { get; }

        public string ComponentErrorSeverity { get; }

        public string ComponentErrorPossibleCauses { get; }

        public string ComponentErrorRecommendedAction { get; }

        public Dictionary<string, string> ComponentErrorMessageParameters { get; }

        /// <summary>
        /// ErrorCode is converted to a string for the RcmError. The HTTP status code and the inner
        /// exception are not passed on, so converting an RcmError to an exception and back keeps
        /// only the error fields.
        /// </summary>
        public RcmError ToRcmError()
        {
            return new RcmError(
                this.ErrorCode.ToString(),
                this.Message,
                this.PossibleCauses,
                this.RecommendedAction,
                this.ActivityId,
                this.ErrorSeverity,
                this.ErrorCategory,
                this.IsComponentReportedError,
                this.ComponentId,
                this.ConsumerId,
                this.ComponentErrorCode,
                this.ComponentErrorMessage,
                this.ComponentErrorSeverity,
                this.ComponentErrorPossibleCauses,
                this.ComponentErrorRecommendedAction,
                this.IsRetryableError,
                this.MessageParameters,
                this.ComponentErrorMessageParameters);
        }

        /// <summary>
        /// Formatting goes through RcmDataContractUtils.RcmSafeToString instead of the default
        /// exception text.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
