/*
 * Defines the reprotect agent's own exception type, which carries an error code, named message
 * parameters and a copy of the code's tags, and renders them as localized text on demand. Static
 * factory methods build one instance per code with the parameter names that code's text expects.
 * Severity and category come from static per-code tables. Message, possible causes and recommended
 * action are resource strings found by a key built from the code's numeric value, then filled in
 * by the nested MessageFormatter. Every code used needs entries in ErrorCodeToTagsDict and
 * ErrorCodeToSeverityDict, because constructors and GetErrorSeverity index them directly and throw
 * KeyNotFoundException otherwise.
 */
namespace RcmReprotectAgent.ErrorHandling
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Resources;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Class to represent all RcmReprotectAgent custom errors.
    /// </summary>
    public class RcmReprotectAgentException : Exception
    {
        /// <summary>
        /// Factory for the catch-all code. Its parameter set is empty, so there are no values to
        /// substitute into its texts.
        /// </summary>
        public static RcmReprotectAgentException UnhandledException()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.UnhandledException, msgParams);
        }

        /// <summary>
        /// Parameterless factory; the code's texts get no substituted values.
        /// </summary>
        public static RcmReprotectAgentException JobInputValidationFailed()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.JobInputValidationFailed, msgParams);
        }

        /// <summary>
        /// Keys must equal the placeholder names, written %Name; in resource text, because
        /// substitution looks them up by exact, case-sensitive name. The same names are listed for
        /// this code in ErrorCodeToMessageParamsDict. The code is on the manual-resync list in
        /// ExceptionExtensions.
        /// </summary>
        public static RcmReprotectAgentException TargetDeviceMissing(string diskNames, string vMName, string applianceName)
        {
            var msgParams = new Dictionary<string, string>
            {
                { "DiskNames", diskNames },
                { "VMName", vMName },
                { "ApplianceName", applianceName },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.TargetDeviceMissing, msgParams);
        }

        /// <summary>
        /// The code is on the automatic-resync list, so IsAutoResyncException returns true when its
        /// search finds this exception.
        /// </summary>
        public static RcmReprotectAgentException TargetDiskIsOnline(string targetDevice)
        {
            var msgParams = new Dictionary<string, string>
            {
                { "TargetDevice", targetDevice },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.TargetDiskIsOnline, msgParams);
        }

        /// <summary>
        /// The key is spelled with a lowercase t, matching this code's entry in
        /// ErrorCodeToMessageParamsDict. Because lookup is case-sensitive, a placeholder must use
        /// the same spelling to be filled.
        /// </summary>
        public static RcmReprotectAgentException TargetDiskWriteFailure(string targetDevice)
        {
            var msgParams = new Dictionary<string, string>
            {
                { "targetDevice", targetDevice },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.TargetDiskWriteFailure, msgParams);
        }

        /// <summary>
        /// The source-capacity code is on the automatic-resync list, while the target-capacity code
        /// below is on the manual list.
        /// </summary>
        public static RcmReprotectAgentException WriteExceedsSourceDiskCapacity()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.WriteExceedsSourceDiskCapacity, msgParams);
        }

        public static RcmReprotectAgentException WriteExceedsTargetDiskCapacity()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.WriteExceedsTargetDiskCapacity, msgParams);
        }

        /// <summary>
        /// This code is on neither resync list, so both resync checks return false for it.
        /// </summary>
        public static RcmReprotectAgentException SharedAccessToContainerExpired()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.SharedAccessToContainerExpired, msgParams);
        }
        /// <summary>
        /// This and each factory down to ResyncRequiredBySourceAgent create codes named in
        /// autoResyncErrorCodes, each with an empty parameter set.
        /// </summary>
        public static RcmReprotectAgentException MissingDifferentialSyncFiles()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.MissingDifferentialSyncFiles, msgParams);
        }

        public static RcmReprotectAgentException DiffPriorToProcessedFile()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.DiffPriorToProcessedFile, msgParams);
        }

        public static RcmReprotectAgentException ResyncRequiredUnknownReason()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ResyncRequiredUnknownReason, msgParams);
        }

        public static RcmReprotectAgentException ResyncRequiredGenericError()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ResyncRequiredGenericError, msgParams);
        }

        public static RcmReprotectAgentException OutofOrderDifferrentialDueToS2CommitFailure()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.OutofOrderDifferrentialDueToS2CommitFailure, msgParams);
        }

        public static RcmReprotectAgentException ChangeRecordDataIntegrityValidationFailed()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ChangeRecordDataIntegrityValidationFailed, msgParams);
        }

        public static RcmReprotectAgentException ChangeRecordEmpty()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ChangeRecordEmpty, msgParams);
        }

        public static RcmReprotectAgentException ChangeRecordNotInSequence()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ChangeRecordNotInSequence, msgParams);
        }

        public static RcmReprotectAgentException ResyncRequiredBySourceAgent()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.ResyncRequiredBySourceAgent, msgParams);
        }

        /// <summary>
        /// Carries the job type and disk names, the two names listed for this code in
        /// ErrorCodeToMessageParamsDict.
        /// </summary>
        public static RcmReprotectAgentException DeviceChanged(string jobType, string diskNames)
        {
            var msgParams = new Dictionary<string, string>
            {
                { "JobType", jobType },
                { "DiskNames", diskNames },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.DeviceChanged, msgParams);
        }

        /// <summary>
        /// Same keys as DeviceChanged plus ApplianceName; this code is on neither resync list.
        /// </summary>
        public static RcmReprotectAgentException InvalidFileOrDeviceHandle(string jobType, string diskNames, string applianceName)
        {
            var msgParams = new Dictionary<string, string>
            {
                { "JobType", jobType },
                { "DiskNames", diskNames },
                { "ApplianceName", applianceName },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.InvalidFileOrDeviceHandle, msgParams);
        }

        /// <summary>
        /// SlowReplication is on the automatic-resync list.
        /// </summary>
        public static RcmReprotectAgentException SlowReplication()
        {
            var msgParams = new Dictionary<string, string>();
            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.SlowReplication, msgParams);
        }

        /// <summary>
        /// Carries the blob and container names, in the order listed for this code in
        /// ErrorCodeToMessageParamsDict.
        /// </summary>
        public static RcmReprotectAgentException BlobDeletionFailed(string blobName, string container)
        {
            var msgParams = new Dictionary<string, string>()
            {
                { "BlobName", blobName },
                { "Container", container },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.BlobDeletionFailed, msgParams);
        }

        /// <summary>
        /// Carries the single FilePath value for this code's texts.
        /// </summary>
        public static RcmReprotectAgentException LocalFileDeletionFailed(string filePath)
        {
            var msgParams = new Dictionary<string, string>()
            {
                { "FilePath", filePath },
            };

            return new RcmReprotectAgentException(RcmReprotectAgentErrorCode.LocalFileDeletionFailed, msgParams);
        }

        /// <summary>
        /// Main constructor, used by every factory. A null parameter set becomes an empty
        /// dictionary, so MessageParameters is never null. The tags are copied from the static
        /// table, so editing ErrorTags on one instance leaves the table and other instances
        /// unchanged. A code missing from ErrorCodeToTagsDict throws KeyNotFoundException here.
        /// </summary>
        public RcmReprotectAgentException(
            RcmReprotectAgentErrorCode errorCode,
            Dictionary<string, string> errorMsgParams) : base()
        {
            this.ErrorCode = errorCode;
            this.MessageParameters = errorMsgParams ?? new Dictionary<string, string>();

            // Also stores the code in Exception.Data, so code holding only a base Exception can
            // read it. Data is fresh for each new instance, so this Add cannot meet a duplicate
            // key.
            this.Data.Add("ErrorCode", this.ErrorCode);

            this.ErrorTags = new Dictionary<string, string>(ErrorCodeToTagsDict[this.ErrorCode]);
        }

        /// <summary>
        /// Rewraps an existing instance under a new inner exception and keeps its code.
        /// MessageParameters is the same dictionary object as the source's, not a copy, so later
        /// changes to one show in the other. The base message passed on is not what Message
        /// returns, since that override builds text from resources.
        /// </summary>
        public RcmReprotectAgentException(
            RcmReprotectAgentException exception,
            Exception innerException) : base(exception.Message, innerException)
        {
            this.ErrorCode = exception.ErrorCode;
            this.MessageParameters = exception.MessageParameters ?? new Dictionary<string, string>();

            this.Data.Add("ErrorCode", this.ErrorCode);

            this.ErrorTags = new Dictionary<string, string>(ErrorCodeToTagsDict[this.ErrorCode]);
        }

        /// <summary>
        /// Wraps an arbitrary exception, as UnhandledException unless told otherwise, with no
        /// parameters. The base message is empty because Message is built from resources instead.
        /// ToRcmAgentError relies on this constructor for unrecognised exceptions.
        /// </summary>
        public RcmReprotectAgentException(
            Exception innerException,
            RcmReprotectAgentErrorCode errorCode = RcmReprotectAgentErrorCode.UnhandledException) :
            base(string.Empty, innerException)
        {
            this.ErrorCode = errorCode;
            this.MessageParameters = new Dictionary<string, string>();

            this.Data.Add("ErrorCode", this.ErrorCode);

            this.ErrorTags = new Dictionary<string, string>(ErrorCodeToTagsDict[this.ErrorCode]);
        }

        /// <summary>
        /// Set only by a constructor. Its numeric value picks the resource keys, and its name is
        /// the code string ToRcmAgentError sends.
        /// </summary>
        public RcmReprotectAgentErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Named values substituted into all three resource texts. It may be shared with the
        /// exception it was copied from.
        /// </summary>
        public Dictionary<string, string> MessageParameters { get; private set; }

        /// <summary>
        /// This instance's own copy of the code's tag set.
        /// </summary>
        public Dictionary<string, string> ErrorTags { get; private set; }

        public override string Message
        {
            get
            {
                // Built on every read for the machine's installed UI culture, not the caller's
                // language; ToRcmAgentError passes an explicit language to GetErrorMessage
                // instead.
                return this.GetErrorMessage(CultureInfo.InstalledUICulture.Name);
            }
        }

        /// <summary>
        /// Returns the name of an ErrorTagCategory member. A missing Category tag, or a value that
        /// is not a member name, falls back to SystemError. Every entry in the table as shown is an
        /// empty tag set, so each code currently yields SystemError.
        /// </summary>
        public string GetErrorCategory()
        {
            RcmReprotectAgentEnum.ErrorTagCategory errorTagCategory;
            string errorCategoryString;

            // Reads the static table, not this instance's ErrorTags copy, so edits to ErrorTags do
            // not change the category.
            if (!ErrorCodeToTagsDict[this.ErrorCode].TryGetValue(RcmReprotectAgentException.ErrorTagName.Category.ToString(), out errorCategoryString))
            {
                errorTagCategory = RcmReprotectAgentEnum.ErrorTagCategory.SystemError;
            }
            else if (!Enum.TryParse(errorCategoryString, out errorTagCategory))
            {
                errorTagCategory = RcmReprotectAgentEnum.ErrorTagCategory.SystemError;
            }

            return errorTagCategory.ToString();
        }

        /// <summary>
        /// Maps the table's severity text to an ErrorSeverity name. Text that does not parse
        /// becomes Error, and each code in the table currently maps to the text Error.
        /// </summary>
        public string GetErrorSeverity()
        {
            RcmReprotectAgentEnum.ErrorSeverity errorSeverity;
            string severityString = ErrorCodeToSeverityDict[this.ErrorCode];

            // This string.Compare overload is case-sensitive, so only the exact text Info is
            // mapped to Information.
            if (string.Compare(severityString, "Info") == 0)
            {
                errorSeverity =
                    RcmReprotectAgentEnum.ErrorSeverity.Information;
            }
            else if (!Enum.TryParse(severityString, out errorSeverity))
            {
                errorSeverity = RcmReprotectAgentEnum.ErrorSeverity.Error;
            }

            return errorSeverity.ToString();
        }

        /// <summary>
        /// Message, causes and action share one parameter set, so a placeholder name stands for the
        /// same value in all three texts.
        /// </summary>
        public string GetErrorMessage(string culture)
        {
            return MessageFormatter.GetFormattedMessageString(
                GetResourceId(this.ErrorCode, ResourceType.Message),
                this.MessageParameters,
                culture);
        }

        public string GetPossibleCauses(string culture)
        {
            return MessageFormatter.GetFormattedMessageString(
                GetResourceId(this.ErrorCode, ResourceType.PossibleCauses),
                this.MessageParameters,
                culture);
        }

        public string GetRecommendedAction(string culture)
        {
            return MessageFormatter.GetFormattedMessageString(
                GetResourceId(this.ErrorCode, ResourceType.RecommendedAction),
                this.MessageParameters,
                culture);
        }

        /// <summary>
        /// Gets the resource Id.
        /// </summary>
        /// <param name="errorCode">The error code for which message should be returned.</param>
        /// <param name="errorResourceType">The resource that you need to pick up -- Message, Possible Cause, or recommended action.</param>
        /// <returns>The resource ID string.</returns>
        private static string GetResourceId(RcmReprotectAgentErrorCode errorCode, ResourceType errorResourceType)
        {
            // Keys use the code's numeric value, not its name: a code whose value is 3 gives
            // Error_3_Message, Error_3_Causes and Error_3_Action. Changing a member's numeric
            // value therefore changes which resource strings are found.
            string resourceId = null;

            switch (errorResourceType)
            {
                case ResourceType.Message:
                    resourceId = string.Format("Error_{0}_Message", (int)errorCode);
                    break;
                case ResourceType.PossibleCauses:
                    resourceId = string.Format("Error_{0}_Causes", (int)errorCode);
                    break;
                case ResourceType.RecommendedAction:
                    resourceId = string.Format("Error_{0}_Action", (int)errorCode);
                    break;
                // Any other resource type leaves the id null, which ResourceManager.GetString
                // rejects with ArgumentNullException.
                default:
                    break;
            }

            return resourceId;
        }

        /// <summary>
        /// Severity text per code, parsed by GetErrorSeverity. A new code needs an entry here, or
        /// GetErrorSeverity throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<RcmReprotectAgentErrorCode, string>
            ErrorCodeToSeverityDict = new Dictionary<RcmReprotectAgentErrorCode, string>
            {
                { RcmReprotectAgentErrorCode.UnhandledException, "Error" },
                { RcmReprotectAgentErrorCode.JobInputValidationFailed, "Error" },
                { RcmReprotectAgentErrorCode.TargetDeviceMissing, "Error" },
                { RcmReprotectAgentErrorCode.TargetDiskIsOnline, "Error" },
                { RcmReprotectAgentErrorCode.TargetDiskWriteFailure, "Error" },
                { RcmReprotectAgentErrorCode.WriteExceedsSourceDiskCapacity, "Error" },
                { RcmReprotectAgentErrorCode.WriteExceedsTargetDiskCapacity, "Error" },
                { RcmReprotectAgentErrorCode.SharedAccessToContainerExpired, "Error" },
                { RcmReprotectAgentErrorCode.MissingDifferentialSyncFiles, "Error" },
                { RcmReprotectAgentErrorCode.DiffPriorToProcessedFile, "Error" },
                { RcmReprotectAgentErrorCode.ResyncRequiredUnknownReason, "Error" },
                { RcmReprotectAgentErrorCode.ResyncRequiredGenericError, "Error" },
                { RcmReprotectAgentErrorCode.OutofOrderDifferrentialDueToS2CommitFailure, "Error" },
                { RcmReprotectAgentErrorCode.ChangeRecordDataIntegrityValidationFailed, "Error" },
                { RcmReprotectAgentErrorCode.ChangeRecordEmpty, "Error" },
                { RcmReprotectAgentErrorCode.ChangeRecordNotInSequence, "Error" },
                { RcmReprotectAgentErrorCode.ResyncRequiredBySourceAgent, "Error" },
                { RcmReprotectAgentErrorCode.DeviceChanged, "Error" },
                { RcmReprotectAgentErrorCode.InvalidFileOrDeviceHandle, "Error" },
                { RcmReprotectAgentErrorCode.SlowReplication, "Error" },
                { RcmReprotectAgentErrorCode.BlobDeletionFailed, "Error" },
                { RcmReprotectAgentErrorCode.LocalFileDeletionFailed, "Error" },
            };

        /// <summary>
        /// Tag set per code: constructors copy the entry into ErrorTags, and GetErrorCategory reads
        /// its Category key.
        /// </summary>
        public static Dictionary<RcmReprotectAgentErrorCode, Dictionary<string, string>>
            ErrorCodeToTagsDict = new Dictionary<RcmReprotectAgentErrorCode, Dictionary<string, string>>
            {
                {
                    RcmReprotectAgentErrorCode.UnhandledException, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.JobInputValidationFailed, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.TargetDeviceMissing, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.TargetDiskIsOnline, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.TargetDiskWriteFailure, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.WriteExceedsSourceDiskCapacity, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.WriteExceedsTargetDiskCapacity, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.SharedAccessToContainerExpired, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.MissingDifferentialSyncFiles, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.DiffPriorToProcessedFile, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredUnknownReason, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredGenericError, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.OutofOrderDifferrentialDueToS2CommitFailure, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordDataIntegrityValidationFailed, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordEmpty, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordNotInSequence, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredBySourceAgent, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.DeviceChanged, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.InvalidFileOrDeviceHandle, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.SlowReplication, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.BlobDeletionFailed, new Dictionary<string, string>()
                },
                {
                    RcmReprotectAgentErrorCode.LocalFileDeletionFailed, new Dictionary<string, string>()
                },
            };

        /// <summary>
        /// Parameter names per code, equal to the keys each factory above puts in its dictionary
        /// and in the same order. An empty list means the code takes no values.
        /// </summary>
        public static Dictionary<RcmReprotectAgentErrorCode, List<string>>
            ErrorCodeToMessageParamsDict = new Dictionary<RcmReprotectAgentErrorCode, List<string>>
            {
                {
                    RcmReprotectAgentErrorCode.UnhandledException,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.JobInputValidationFailed,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.TargetDeviceMissing,
                    new List<string>
                    {
                        "DiskNames",
                        "VMName",
                        "ApplianceName",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.TargetDiskIsOnline,
                    new List<string>
                    {
                        "TargetDevice",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.TargetDiskWriteFailure,
                    new List<string>
                    {
                        "targetDevice",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.WriteExceedsSourceDiskCapacity,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.WriteExceedsTargetDiskCapacity,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.SharedAccessToContainerExpired,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.MissingDifferentialSyncFiles,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.DiffPriorToProcessedFile,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredUnknownReason,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredGenericError,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.OutofOrderDifferrentialDueToS2CommitFailure,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordDataIntegrityValidationFailed,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordEmpty,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ChangeRecordNotInSequence,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.ResyncRequiredBySourceAgent,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.DeviceChanged,
                    new List<string>
                    {
                        "JobType",
                        "DiskNames",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.InvalidFileOrDeviceHandle,
                    new List<string>
                    {
                        "JobType",
                        "DiskNames",
                        "ApplianceName",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.SlowReplication,
                    new List<string>
                    {
                    }
                },
                {
                    RcmReprotectAgentErrorCode.BlobDeletionFailed,
                    new List<string>
                    {
                        "BlobName",
                        "Container",
                    }
                },
                {
                    RcmReprotectAgentErrorCode.LocalFileDeletionFailed,
                    new List<string>
                    {
                        "FilePath",
                    }
                },
            };

        /// <summary>
        /// Display string per code, equal in each entry to the enum member's name.
        /// </summary>
        public static Dictionary<RcmReprotectAgentErrorCode, string> ErrorCodeToDisplayCodeDict = new Dictionary<RcmReprotectAgentErrorCode, string>
        {
            { RcmReprotectAgentErrorCode.UnhandledException, "UnhandledException" },
            { RcmReprotectAgentErrorCode.JobInputValidationFailed, "JobInputValidationFailed" },
            { RcmReprotectAgentErrorCode.TargetDeviceMissing, "TargetDeviceMissing" },
            { RcmReprotectAgentErrorCode.TargetDiskIsOnline, "TargetDiskIsOnline" },
            { RcmReprotectAgentErrorCode.TargetDiskWriteFailure, "TargetDiskWriteFailure" },
            { RcmReprotectAgentErrorCode.WriteExceedsSourceDiskCapacity, "WriteExceedsSourceDiskCapacity" },
            { RcmReprotectAgentErrorCode.WriteExceedsTargetDiskCapacity, "WriteExceedsTargetDiskCapacity" },
            { RcmReprotectAgentErrorCode.SharedAccessToContainerExpired, "SharedAccessToContainerExpired" },
            { RcmReprotectAgentErrorCode.MissingDifferentialSyncFiles, "MissingDifferentialSyncFiles" },
            { RcmReprotectAgentErrorCode.DiffPriorToProcessedFile, "DiffPriorToProcessedFile" },
            { RcmReprotectAgentErrorCode.ResyncRequiredUnknownReason, "ResyncRequiredUnknownReason" },
            { RcmReprotectAgentErrorCode.ResyncRequiredGenericError, "ResyncRequiredGenericError" },
            { RcmReprotectAgentErrorCode.OutofOrderDifferrentialDueToS2CommitFailure, "OutofOrderDifferrentialDueToS2CommitFailure" },
            { RcmReprotectAgentErrorCode.ChangeRecordDataIntegrityValidationFailed, "ChangeRecordDataIntegrityValidationFailed" },
            { RcmReprotectAgentErrorCode.ChangeRecordEmpty, "ChangeRecordEmpty" },
            { RcmReprotectAgentErrorCode.ChangeRecordNotInSequence, "ChangeRecordNotInSequence" },
            { RcmReprotectAgentErrorCode.ResyncRequiredBySourceAgent, "ResyncRequiredBySourceAgent" },
            { RcmReprotectAgentErrorCode.DeviceChanged, "DeviceChanged" },
            { RcmReprotectAgentErrorCode.InvalidFileOrDeviceHandle, "InvalidFileOrDeviceHandle" },
            { RcmReprotectAgentErrorCode.SlowReplication, "SlowReplication" },
            { RcmReprotectAgentErrorCode.BlobDeletionFailed, "BlobDeletionFailed" },
            { RcmReprotectAgentErrorCode.LocalFileDeletionFailed, "LocalFileDeletionFailed" },
        };

        /// <summary>
        /// Holds no entries, so an indexer lookup throws KeyNotFoundException and TryGetValue
        /// returns false for every code.
        /// </summary>
        public static Dictionary<RcmReprotectAgentErrorCode, HttpStatusCode> ErrorCodeToHttpStatusCode = new Dictionary<RcmReprotectAgentErrorCode, HttpStatusCode>
        {
        };

        /// <summary>
        /// Selects which of the three keys GetResourceId builds for a code.
        /// </summary>
        private enum ResourceType
        {
            Message,
            PossibleCauses,
            RecommendedAction,
        }

        /// <summary>
        /// Tag keys; Category is turned into the string key looked up in ErrorCodeToTagsDict.
        /// </summary>
        private enum ErrorTagName
        {
            Category,
        }

        /// <summary>
        /// Class to format error messages.
        /// </summary>
        private class MessageFormatter
        {
            /// <summary>
            /// String to replace if message parameter not found.
            /// </summary>
            private const string NoParameterMarker = "";

            /// <summary>
            /// String to replace ANSII marker for Percent.
            /// </summary>
            private const string ANSIIMarkerForPercent = "&#37;";

            /// <summary>
            /// Regex to search for message parameters.
            /// </summary>
            private static readonly Regex ParameterRegex =
                new Regex(
                    "%[^%]*?;",
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

            /// <summary>
            /// Resource manager to load resources.
            /// </summary>
            private static ResourceManager resourceManager =
                new ResourceManager(
                    "RcmReprotectAgent.ErrorHandling.Resources.Errors",
                    typeof(RcmReprotectAgentException).Assembly);

            public static string GetFormattedMessageString(string resourceId, IDictionary<string, string> parameters, string culture)
            {
                // Lookup comes first and substitution second, so placeholders must be in the
                // resource text itself.
                string resourceString = GetResourceString(resourceId, culture);  // Message
                return MessageFormatter.FormatString(resourceString, parameters);
            }

            /// <summary>
            /// Gets the resource string for specified resource Id.
            /// </summary>
            /// <param name="resourceId">The resource Id.</param>
            /// <returns>The resource string.</returns>
            private static string GetResourceString(string resourceId, string culture)
            {
                CultureInfo cultureInfo = null;

                try
                {
                    // A null or empty name gives the invariant culture. A name .NET does not
                    // recognise throws CultureNotFoundException and falls back to en-US. The
                    // resource manager then falls back through parent cultures to the neutral
                    // resources.
                    cultureInfo = new CultureInfo(culture ?? string.Empty);
                }
                catch (CultureNotFoundException)
                {
                    cultureInfo = new CultureInfo("en-US");
                }

                // A key found in no resource set yields null, which FormatString turns into an
                // empty string.
                return resourceManager.GetString(resourceId, cultureInfo);
            }

            /// <summary>
            /// Replaces parameters in message string.
            /// </summary>
            /// <param name="formatString">The message string.</param>
            /// <param name="parameters">The Parameters dictionary.</param>
            /// <returns>The message string with all Parameters replaced.</returns>
            private static string FormatString(string formatString, IDictionary<string, string> parameters)
            {
                // Null, empty or whitespace-only text, such as a key that was not found, yields an
                // empty string rather than null.
                if (string.IsNullOrWhiteSpace(formatString))
                {
                    return string.Empty;
                }

                StringBuilder formatedString = new StringBuilder();
                formatedString.Append(formatString);

                // Doubled percent signs are escaped first so they cannot start a placeholder. For
                // example, 100%% full becomes 100&#37; full here and 100% full at the end.
                formatedString = formatedString.Replace("%%", ANSIIMarkerForPercent);

                // Placeholders are found in the original text but replaced in the escaped copy.
                // For Disk %DiskNames; is 100%% full with DiskNames set to D1, the only match is
                // %DiskNames;, giving Disk D1 is 100% full. A token right after a doubled percent,
                // as in %%x;, matches as %x; in the original but is absent from the copy, so it
                // stays literal as %x;.
                foreach (Match match in ParameterRegex.Matches(formatString))
                {
                    // Strips the leading % and trailing ; to get the key, so %VMName; gives
                    // VMName.
                    string parameter = match.Value.Substring(1, match.Length - 2);
                    string replacement;

                    // An unknown key, or no dictionary at all, removes the placeholder by putting
                    // empty text in its place. Keys are matched with the dictionary's own
                    // comparer, which is case-sensitive for the dictionaries the factories build.
                    if (parameters == null || !parameters.TryGetValue(parameter, out replacement))
                    {
                        replacement = NoParameterMarker;
                    }

                    // Replace hits every occurrence, so a placeholder used twice is filled
                    // everywhere at once. A later match of the same token then finds nothing left
                    // to replace.
                    formatedString = formatedString.Replace(match.Value, replacement);
                }

                // Any literal "&#37;" already present in the resource text is also turned into
                // "%".
                formatedString = formatedString.Replace(ANSIIMarkerForPercent, "%");
                return formatedString.ToString();
            }
        }
    }
}
