/*
 * Defines the common library's error codes and an exception that builds its message from a
 * per-code template and named parameters. Factory methods fill each template's placeholders;
 * GetErrorMessage substitutes them when Message is read. Severity and category are derived from
 * the code, and RcmAgentError holds an error in its reported shape.
 */
namespace RcmAgentCommonLib.ErrorHandling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Errors of the agents' common library.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Codes after the first count up by one, so InvalidCommandLineInput is 5001 and
        /// DifferentialFileParsingFailed is 5009; reordering or inserting members shifts every
        /// later value.
        /// </summary>
        UnhandledException = 5000,
        InvalidCommandLineInput,
        AnotherInstanceRunning,
        ServiceNotConfigured,
        ServiceAlreadyRegistered,
        ApplianceConfigInvalid,
        InvalidRcmServiceUri,
        RcmServiceUnreachable,
        DifferentialFileInvalid,
        DifferentialFileParsingFailed,
    }

    public class RcmAgentException : Exception
    {
        /// <summary>
        /// Every ErrorCode member has a template here; adding a code without one makes reading
        /// Message throw KeyNotFoundException. Each {Key} placeholder is filled from
        /// MessageParameters by the key of the same name.
        /// </summary>
        private static readonly Dictionary<ErrorCode, string> Messages = new Dictionary<ErrorCode, string>
        {
            { ErrorCode.UnhandledException, "An unexpected error occurred." },
            { ErrorCode.InvalidCommandLineInput, "Value '{Value}' of '{Name}' is not a valid {Type} for action '{Action}'." },
            { ErrorCode.AnotherInstanceRunning, "Another instance of '{ServiceName}' is running a command." },
            { ErrorCode.ServiceNotConfigured, "Service '{ServiceName}' is not configured." },
            { ErrorCode.ServiceAlreadyRegistered, "Service '{ServiceName}' is registered; unregister it first." },
            { ErrorCode.ApplianceConfigInvalid, "Appliance configuration '{Location}' is invalid: {Reason}" },
            { ErrorCode.InvalidRcmServiceUri, "RCM service URI '{Uri}' is invalid." },
            { ErrorCode.RcmServiceUnreachable, "RCM service at '{Uri}' cannot be reached: {Reason}" },
            { ErrorCode.DifferentialFileInvalid, "Differential file '{FileName}' is invalid: {Reason}" },
            { ErrorCode.DifferentialFileParsingFailed, "Differential file '{FileName}' could not be parsed: {Reason}" },
        };

        /// <summary>
        /// A null message goes to the base because Message is overridden to build the text from the
        /// template.
        /// </summary>
        public RcmAgentException(ErrorCode errorCode, Dictionary<string, string> messageParameters = null, Exception innerException = null)
            : base(null, innerException)
        {
            this.ErrorCode = errorCode;
            // Null parameters become an empty map, so the template's placeholders are left as
            // literal text, as in "Service '{ServiceName}' is not configured."
            this.MessageParameters = messageParameters ?? new Dictionary<string, string>();
            // Also stores the code in Exception.Data, so code that sees only a plain Exception can
            // still read it under the "ErrorCode" key.
            this.Data.Add("ErrorCode", errorCode);
        }

        public ErrorCode ErrorCode { get; }

        public Dictionary<string, string> MessageParameters { get; }

        public override string Message => this.GetErrorMessage(null);

        /// <summary>
        /// Example: ("register", "x", "Port", "argument") gives "Value 'x' of 'Port' is not a valid
        /// argument for action 'register'."
        /// </summary>
        public static RcmAgentException InvalidCommandLineInput(string action, string value, string name, string type) =>
            new RcmAgentException(ErrorCode.InvalidCommandLineInput, new Dictionary<string, string> { { "Action", action }, { "Value", value }, { "Name", name }, { "Type", type } });

        public static RcmAgentException AnotherInstanceRunning(string serviceName) =>
            new RcmAgentException(ErrorCode.AnotherInstanceRunning, new Dictionary<string, string> { { "ServiceName", serviceName } });

        public static RcmAgentException ServiceNotConfigured(string serviceName) =>
            new RcmAgentException(ErrorCode.ServiceNotConfigured, new Dictionary<string, string> { { "ServiceName", serviceName } });

        public static RcmAgentException ServiceAlreadyRegistered(string serviceName) =>
            new RcmAgentException(ErrorCode.ServiceAlreadyRegistered, new Dictionary<string, string> { { "ServiceName", serviceName } });

        public static RcmAgentException ApplianceConfigInvalid(string location, string reason, Exception innerException = null) =>
            new RcmAgentException(ErrorCode.ApplianceConfigInvalid, new Dictionary<string, string> { { "Location", location }, { "Reason", reason } }, innerException);

        public static RcmAgentException InvalidRcmServiceUri(string uri) =>
            new RcmAgentException(ErrorCode.InvalidRcmServiceUri, new Dictionary<string, string> { { "Uri", uri } });

        /// <summary>
        /// innerException must not be null, because its Message is read to fill the Reason
        /// placeholder.
        /// </summary>
        public static RcmAgentException RcmServiceUnreachable(string uri, Exception innerException) =>
            new RcmAgentException(ErrorCode.RcmServiceUnreachable, new Dictionary<string, string> { { "Uri", uri }, { "Reason", innerException.Message } }, innerException);

        public static RcmAgentException DifferentialFileInvalid(string fileName, string reason) =>
            new RcmAgentException(ErrorCode.DifferentialFileInvalid, new Dictionary<string, string> { { "FileName", fileName }, { "Reason", reason } });

        public static RcmAgentException DifferentialFileParsingFailed(string fileName, string reason) =>
            new RcmAgentException(ErrorCode.DifferentialFileParsingFailed, new Dictionary<string, string> { { "FileName", fileName }, { "Reason", reason } });

        public string GetErrorSeverity() => "Error";

        /// <summary>
        /// Only UnhandledException counts as SystemError; every other code is reported as
        /// UserError.
        /// </summary>
        public string GetErrorCategory() => this.ErrorCode == ErrorCode.UnhandledException ? "SystemError" : "UserError";

        /// <summary>
        /// Starts from the code's template and replaces each parameter's "{Key}" in turn; a key
        /// with no matching placeholder changes nothing, and a null value removes the placeholder.
        /// </summary>
        public string GetErrorMessage(string culture) =>
            this.MessageParameters.Aggregate(Messages[this.ErrorCode], (text, p) => text.Replace("{" + p.Key + "}", p.Value));

        public string GetPossibleCauses(string culture) => string.Empty;

        public string GetRecommendedAction(string culture) => string.Empty;
    }

    /// <summary>
    /// An error as the agent reports it.
    /// </summary>
    public class RcmAgentError
    {
        public RcmAgentError(
            string errorCode,
            string message,
            string possibleCauses,
            string recommendedAction,
            string errorSeverity,
            string errorCategory,
            bool isRetryableError,
            Dictionary<string, string> messageParameters,
            bool isClientError = false,
            Exception originalException = null)
        {
            this.ErrorCode = errorCode;
            this.Message = message;
            this.PossibleCauses = possibleCauses;
            this.RecommendedAction = recommendedAction;
            this.ErrorSeverity = errorSeverity;
            this.ErrorCategory = errorCategory;
            this.IsRetryableError = isRetryableError;
            this.MessageParameters = messageParameters;
            this.IsClientError = isClientError;
            this.OriginalException = originalException;
        }

        public string ErrorCode { get; }

        public string Message { get; }

        public string PossibleCauses { get; }

        public string RecommendedAction { get; }

        public string ErrorSeverity { get; }

        public string ErrorCategory { get; }

        public bool IsRetryableError { get; }

        public Dictionary<string, string> MessageParameters { get; }

        public bool IsClientError { get; }

        public Exception OriginalException { get; }

        /// <summary>
        /// The possible-causes and recommended-action lines are appended only when non-empty, so an
        /// error with neither prints just two lines, code and message.
        /// </summary>
        public override string ToString() =>
            $"ErrorCode: {this.ErrorCode}{Environment.NewLine}Message: {this.Message}" +
            (string.IsNullOrEmpty(this.PossibleCauses) ? string.Empty : $"{Environment.NewLine}Possible causes: {this.PossibleCauses}") +
            (string.IsNullOrEmpty(this.RecommendedAction) ? string.Empty : $"{Environment.NewLine}Recommended action: {this.RecommendedAction}");
    }
}
