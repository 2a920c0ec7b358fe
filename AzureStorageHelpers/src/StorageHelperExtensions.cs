using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using static AzureStorageHelpers.TableHelper;

namespace AzureStorageHelpers
{
    /// <summary>
    /// This class serves as the response from containers within Azure storage service.
    /// </summary>
    [XmlRoot("error", Namespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata")]
    internal class StorageServiceResponse
    {
        // <Error xmlns:meta="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata">
        // <code />
        // <message xml:lang="en-US">The Append operation could not be performed because the specified database key does not exist.</message>
        // </Error>
        /// <summary>
        /// Gets the error code.
        /// </summary>
        [XmlIgnore]
        public StorageServiceErrorCode ErrorCode
        {
            // When the code is missing or not a known name, TryParse leaves the default enum
            // value, so unknown codes read as the default and are never reported as an error.
            get
            {
                StorageServiceErrorCode code;
                Enum.TryParse(CodeAsString, out code);
                return code;
            }
        }

        /// <summary>
        /// Gets or sets the Error code as a string. This will be used internally to deserialize the Xml response and should not be used
        /// for parsing by calling code.
        /// </summary>
        [XmlElement("code")]
        public string CodeAsString { get; set; }

        /// <summary>
        /// Gets or sets the error message returned by the storage service.
        /// </summary>
        [XmlElement("message")]
        public string Message { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageServiceResponse"/> class.
        /// </summary>
        public StorageServiceResponse()
        {
        }
    }

    internal static class StorageHelperExtensions
    {
        /// <summary>
        /// Gets the Http status code of the request.
        /// </summary>
        /// <param name="sce">is the storage exception instance.</param>
        /// <returns>The Http status code of the request</returns>
        public static HttpStatusCode GetStatusCode(this StorageException sce)
        {
            // RequestInformation is used without a null check here, unlike the other accessors
            // below.
            return (HttpStatusCode)sce.RequestInformation.HttpStatusCode;
        }

        public static StorageServiceErrorCode GetErrorCode(this StorageException sce)
        {
            // Invalid is returned when there is no request information or no error code at all.
            StorageServiceErrorCode errorCodeEnum = StorageServiceErrorCode.Invalid;

            if (sce.RequestInformation != null)
            {
                // The extended error code takes precedence over the top-level code.
                string errorCode = sce.RequestInformation.ExtendedErrorInformation != null ?
                                   sce.RequestInformation.ExtendedErrorInformation.ErrorCode :
                                   sce.RequestInformation.ErrorCode;

                // A code that is present but unknown becomes NotMappedAddEnumValue. This keeps it
                // apart from a code that is absent, which stays Invalid.
                if (!string.IsNullOrWhiteSpace(errorCode) && !Enum.TryParse(errorCode, out errorCodeEnum))
                {
                    // We are hitting a storage service error for which we don't have definition in our StorageServiceErrorCode enum, add missing enum value
                    AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), "Unmapped storage service error code {0} found. Please update StorageServiceErrorCode enum with this value.", errorCode);
                    errorCodeEnum = StorageServiceErrorCode.NotMappedAddEnumValue;
                }
            }

            return errorCodeEnum;
        }

        public static string GetServiceRequestId(this StorageException sce)
        {
            // "NotAvailable" is returned when there is no request information.
            string serviceRequestId = "NotAvailable";

            if (sce.RequestInformation != null)
            {
                serviceRequestId = sce.RequestInformation.ServiceRequestID;
            }

            return serviceRequestId;
        }

        public static DateTime GetStartTime(this StorageException sce)
        {
            // DateTime.MinValue is returned when there is no request information.
            DateTime startTime = default(DateTime);

            if (sce.RequestInformation != null)
            {
                startTime = sce.RequestInformation.StartTime;
            }

            return startTime;
        }

        public static DateTime GetEndTime(this StorageException sce)
        {
            // DateTime.MinValue is returned when there is no request information.
            DateTime endTime = default(DateTime);

            if (sce.RequestInformation != null)
            {
                endTime = sce.RequestInformation.EndTime;
            }

            return endTime;
        }

        public static string GetExtendedErrorMessage(this StorageException sce)
        {
            StringBuilder errorMessage = new StringBuilder();

            errorMessage.AppendLine(string.Format("HResult: {0}", sce.HResult));

            if (sce.RequestInformation != null && sce.RequestInformation.ExtendedErrorInformation != null)
            {
                errorMessage.AppendLine(string.Format("ExtendedError: {0}-{1}", sce.RequestInformation.ExtendedErrorInformation.ErrorCode,
                                    sce.RequestInformation.ExtendedErrorInformation.ErrorMessage));
            }

            return errorMessage.ToString();
        }

        /// <summary>
        /// Builds a context for each storage call so that requests can be tied back to the caller's
        /// trace. The client request id is set only when the trace has one.
        /// </summary>
        public static OperationContext GetOperationContext()
        {
            OperationContext operationContext = new OperationContext();
            string clientRequestId = AzureStorageHelperLibrary.Trace.GetClientRequestId();
            if (!string.IsNullOrWhiteSpace(clientRequestId))
            {
                string activityId = AzureStorageHelperLibrary.Trace.GetCurrentActivityId().ToString();
                // Combines the client id and the current activity id, for example "abc/<activity
                // guid>", so each call is distinguishable under the same client id.
                operationContext.ClientRequestID = $"{clientRequestId}/{activityId}";
            }

            // Every retry the storage client makes is logged through OpContextRetrying.
            operationContext.Retrying += OpContextRetrying;

            return operationContext;
        }

        /// <summary>
        /// Combines all property values of an entity's properties with PrimaryKey information and forms a
        /// string that can uniquely identify an instance of an entity.
        /// </summary>
        /// <param name="obj">is the entity for which the object is to be computed.</param>
        /// <returns>a string combining all property values of an entity's properties with PrimaryKey information</returns>
        public static string CombinePrimaryKeyProperties<TEntity>(this TEntity obj) where TEntity : IEntityKind
        {
            // Builds a key from the [PrimaryKey] properties in the order GetPrimaryKeyProperties
            // returns them. Changing that order, or any transform below, changes the keys of
            // stored rows.
            List<string> propertyValues = new List<string>();

            IEnumerable<PrimaryKeyDescription> primaryKeyDescriptions = GetPrimaryKeyProperties(obj.GetType());
            foreach (PrimaryKeyDescription primaryKeyDescripiton in primaryKeyDescriptions)
            {
                PropertyInfo propInfo = primaryKeyDescripiton.Property;
                HashingAlgorithm hashingAlgorithm = primaryKeyDescripiton.NormalizationAlgorithm;
                bool shortenForEmulator = primaryKeyDescripiton.ShortenForEmulator;
                bool caseInvariant = primaryKeyDescripiton.CaseInvariant;
                bool replaceSpecialChars = primaryKeyDescripiton.ReplaceSpecialChars;
                bool shortenFromLastForEmulator = primaryKeyDescripiton.ShortenFromLastForEmulator;
                bool normalizeForEmulator = primaryKeyDescripiton.NormalizeForEmulator;

                // Null, empty or whitespace values are rejected, because a blank key part would
                // let two entities collapse onto the same key.
                object propValue = propInfo.GetValue(obj, null);
                if (propValue == null)
                {
                    AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Null value specified for [PrimaryKey] property '{0}' in entity '{1}'. Properties that form the [PrimaryKey] cannot have a null value.", propInfo.Name, obj.ToString());
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    throw new AzureStoragePrimaryKeyPropertyNullException(propInfo.Name, obj.KindOfEntity);
                }

                string propValueString = propValue.ToString();

                if (string.IsNullOrWhiteSpace(propValueString))
                {
                    AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Null value specified for [PrimaryKey] property '{0}' in entity '{1}'. Properties that form the [PrimaryKey] cannot have a null value.", propInfo.Name, obj.ToString());
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    throw new AzureStoragePrimaryKeyPropertyNullException(propInfo.Name, obj.KindOfEntity);
                }

                // Normalize
                if (hashingAlgorithm != HashingAlgorithm.None)
                {
                    // Each hashed property value becomes lowercase hex with no dashes, for example
                    // 40 characters for SHA1 and 64 for SHA256.
                    HashAlgorithm hs = null;
                    switch (hashingAlgorithm)
                    {
                        case HashingAlgorithm.SHA1:
                            hs = new SHA1CryptoServiceProvider();
                            break;
                        case HashingAlgorithm.SHA256:
                            hs = new SHA256CryptoServiceProvider();
                            break;
                        default:
                            AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Unknown algorithm '{0}' used for hashing '{1}' propertyin entity '{2}'.", hashingAlgorithm.ToString(), propInfo.Name, obj.ToString());
                            if (Debugger.IsAttached)
                            {
                                Debugger.Break();
                            }

                            throw new AzureStorageInvalidHashingAlgorithmException(propInfo.Name, obj.KindOfEntity, hashingAlgorithm.ToString());
                    }

                    // Hashing runs before the other steps, so when hashing is on, later emulator
                    // shortening applies to the hex digest and not to the raw value.
                    propValueString = propValueString.Normalize(hs);
                }

                // Shorten property value used to form key to 8 chars to better utilitize 2048 key length on emulator
                if (IsLoopbackInt && shortenForEmulator && propValueString.Length > 8)
                {
                    // On the emulator, the first 8 characters are kept. For example, "abcdefghij"
                    // becomes "abcdefgh". Values that differ only after the 8th character can then
                    // collide.
                    propValueString = propValueString.Substring(0, 8);
                }

                // make lower case if applicable
                if (caseInvariant)
                {
                    string lowerString = propValueString.ToLowerInvariant();
                    propValueString = lowerString;
                }

                // Replace special chars used as directory names in file system
                if (replaceSpecialChars)
                {
                    // Each of '/', '\\', '#' and '?' becomes '-'. For example, "a/b#c" becomes
                    // "a-b-c". Distinct values can therefore map to the same key.
                    propValueString = propValueString.Replace('/', '-').Replace('\\', '-').Replace('#', '-').Replace('?', '-');
                }

                // Applied after case folding and character replacement. The last 8 characters are
                // kept, for example "abcdefghij" becomes "cdefghij".
                if (IsLoopbackInt && shortenFromLastForEmulator && propValueString.Length > 8)
                {
                    propValueString = propValueString.Substring(propValueString.Length - 8);
                }

                // Runs last on the emulator, replacing whatever the earlier steps produced with a
                // 64-character SHA256 hex string.
                if (IsLoopbackInt && normalizeForEmulator)
                {
                    propValueString = propValueString.Normalize(new SHA256CryptoServiceProvider());
                }

                propertyValues.Add(propValueString);
            }

            // An entity type with no [PrimaryKey] properties trips this assert instead of
            // producing a key that is only the prefix.
            AzureStorageHelperLibrary.Trace.Assert(CallInfo.Site(), propertyValues.Count > 0, "No valid [PrimaryKey] data found for object: {0}", obj.ToString());

            // Merge all property value strings to form a unique key which having zero collision probability unless there
            // are property values that will form key
            string newRowKey = string.Join(GetRowKeySeparator(obj.GetType()).ToString(), propertyValues);
            // The kind prefix goes in front of the joined values. For example, with separator '_',
            // values "a" and "b" give prefix + "a_b". A value that already contains the separator
            // can collide with a different split.
            return GetRowKeyKindPrefix(obj.KindOfEntity) + newRowKey;
        }

        public static T GetCustomAttribute<T>(this PropertyInfo propInfo) where T : Attribute
        {
            const bool inherit = false;
            // Single() throws unless exactly one attribute of type T is declared directly on the
            // property. Inherited attributes are not considered.
            return (T)propInfo.GetCustomAttributes(typeof(T), inherit).Single();
        }

        /// <summary>
        /// Indicates whether or not a given type has any large string properties.
        /// </summary>
        /// <param name="typeToCheck">is the type to check.</param>
        /// <returns>whether or not a given type has any large string properties.</returns>
        public static bool UsesLargeString(this Type typeToCheck)
        {
            return UsesLargeStringCache.Fetch(typeToCheck);
        }

        /// <summary>
        /// Indicates whether the rowkey separator has been overridden.
        /// </summary>
        /// <param name="typeToCheck">is the type to check.</param>
        /// <returns>the separator or `\0` if not overridden</returns>
        public static char GetRowKeySeparatorOverride(this Type typeToCheck)
        {
            return RowKeySeparatorOverrideCache.Fetch(typeToCheck);
        }

        /// <summary>
        /// This method gets all the large string properties for a given table type.
        /// </summary>
        /// <param name="typeToCheck">is the specified type.</param>
        /// <returns>the large string properties.</returns>
        public static IEnumerable<PropertyInfo> GetLargeStringProperties(this Type typeToCheck)
        {
            return LargeStringPropertyCache.Fetch(typeToCheck);
        }

        /// <summary>
        /// This method gets all the primary key properties for a type.
        /// </summary>
        /// <param name="typeToCheck">is the specified type.</param>
        /// <returns>the primary key properties.</returns>
        public static IEnumerable<PrimaryKeyDescription> GetPrimaryKeyProperties(this Type typeToCheck)
        {
            return PrimaryKeysPropertyCache.Fetch(typeToCheck);
        }

        #region Private members
        private static string Normalize(this string data, HashAlgorithm algorithm)
        {
            // UTF-8 bytes are hashed, then the hex is lowercased and the dashes removed. For
            // example, "AB-CD" becomes "abcd".
            return BitConverter.ToString(algorithm.ComputeHash(UnicodeEncoding.UTF8.GetBytes(data))).ToLower().Replace("-", string.Empty);
        }

        private static void OpContextRetrying(object sender, RequestEventArgs e)
        {
            OperationContext opContext = (OperationContext)sender;
            // LastResult is the request that just failed. RequestResults.Count includes every
            // attempt so far.
            AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), "Hit retryable exception in Azure storage request with client request Id: {0}. Current retry count: {1}. Exception: {2}. Stack trace {3}.",
                             opContext.ClientRequestID, opContext.RequestResults.Count, opContext.LastResult.Exception, Environment.StackTrace);
        }
        #endregion
    }
}
