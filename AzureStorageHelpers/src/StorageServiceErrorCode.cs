namespace AzureStorageHelpers
{
    /// <summary>
    /// Represents a set of codes that are provided on any storage service exception.
    /// </summary>
    public enum StorageServiceErrorCode
    {
        /// <summary>
        /// No error code provided (this is an error condition).
        /// </summary>
        Invalid = 0,

        /// <summary>
        /// Condition specified by header was not met.
        /// </summary>
        ConditionNotMet,

        /// <summary>
        /// Request is missing required header.
        /// </summary>
        MissingRequiredHeader,

        /// <summary>
        /// Request is missing required XML node.
        /// </summary>
        MissingRequiredXmlNode,

        /// <summary>
        /// Request contains unsupported header.
        /// </summary>
        UnsupportedHeader,

        /// <summary>
        /// Request contains unsupported XML node.
        /// </summary>
        UnsupportedXmlNode,

        /// <summary>
        /// Header contains invalid value.
        /// </summary>
        InvalidHeaderValue,

        /// <summary>
        /// XML node contains invalid value.
        /// </summary>
        InvalidXmlNodeValue,

        /// <summary>
        /// Request is missing required query parameter.
        /// </summary>
        MissingRequiredQueryParameter,

        /// <summary>
        /// Request contains unsupported query parameter.
        /// </summary>
        UnsupportedQueryParameter,

        /// <summary>
        /// Query parameter contains invalid value.
        /// </summary>
        InvalidQueryParameterValue,

        /// <summary>
        /// Query parameter is out of range.
        /// </summary>
        OutOfRangeQueryParameterValue,

        /// <summary>
        /// Request url failed to parse.
        /// </summary>
        RequestUrlFailedToParse,

        /// <summary>
        /// Requested URI does not represent any resource.
        /// </summary>
        InvalidUri,

        /// <summary>
        /// HTTP verb specified was not recognized.
        /// </summary>
        InvalidHttpVerb,

        /// <summary>
        /// Metadata key is empty.
        /// </summary>
        EmptyMetadataKey,

        /// <summary>
        /// Invalid XML document.
        /// </summary>
        InvalidXmlDocument,

        /// <summary>
        /// MD5 mismatch.
        /// </summary>
        Md5Mismatch,

        /// <summary>
        /// MD5 value is invalid.
        /// </summary>
        InvalidMd5,

        /// <summary>
        /// Value out of range.
        /// </summary>
        OutOfRangeInput,

        /// <summary>
        /// Authentication version is invalid.
        /// </summary>
        InvalidAuthenticationInfo,

        /// <summary>
        /// Invalid input.
        /// </summary>
        InvalidInput,

        /// <summary>
        /// Metadata is invalid.
        /// </summary>
        InvalidMetadata,

        /// <summary>
        /// Metadata is too large.
        /// </summary>
        MetadataTooLarge,

        /// <summary>
        /// Authentication failed.
        /// </summary>
        AuthenticationFailed,

        /// <summary>
        /// Resource not found.
        /// </summary>
        ResourceNotFound,

        /// <summary>
        /// Account is disabled.
        /// </summary>
        AccountIsDisabled,

        /// <summary>
        /// Unsupported HTTP verb.
        /// </summary>
        UnsupportedHttpVerb,

        /// <summary>
        /// Account already exists.
        /// </summary>
        AccountAlreadyExists,

        /// <summary>
        /// Account is being created.
        /// </summary>
        AccountBeingCreated,

        /// <summary>
        /// Account has insufficient permissions.
        /// </summary>
        InsufficientAccountPermissions,

        /// <summary>
        /// Content-Length header must be specified.
        /// </summary>
        MissingContentLengthHeader,

        /// <summary>
        /// Multiple condition headers are not supported.
        /// </summary>
        MultipleConditionHeadersNotSupported,

        /// <summary>
        /// Request body is too large.
        /// </summary>
        RequestBodyTooLarge,

        /// <summary>
        /// The specified range is not valid.
        /// </summary>
        InvalidRange,

        /// <summary>
        /// Unhandled storage service error.
        /// </summary>
        InternalError,

        /// <summary>
        /// Server timed out while processing the request.
        /// </summary>
        OperationTimedOut,

        /// <summary>
        /// Server is busy.
        /// </summary>
        ServerBusy,

        /// <summary>
        /// Duplicate properties specified in request.
        /// </summary>
        DuplicatePropertiesSpecified,

        /// <summary>
        /// Entity already exists.
        /// </summary>
        EntityAlreadyExists,

        /// <summary>
        /// Entity size of the object too large.
        /// </summary>
        EntityTooLarge,

        /// <summary>
        /// Host information not present in request. The host information is required because PathStyleUriParsing is turned on. 
        /// </summary>
        HostInformationNotPresent,

        /// <summary>
        /// Unrecognized value type in request.
        /// </summary>
        InvalidValueType,

        /// <summary>
        /// JSON MIME type is not supported.
        /// </summary>
        JsonFormatNotSupported,

        /// <summary>
        /// Method Not allowed when querying secondary.
        /// </summary>
        MethodNotAllowed,

        /// <summary>
        /// The specified functionality is not supported and cannot be used. 
        /// </summary>
        NotImplemented,

        /// <summary>
        /// Properties specified rather than a Value object in request. 
        /// </summary>
        PropertiesNeedValue,

        /// <summary>
        /// Entity property name is invalid. 
        /// </summary>
        PropertyNameInvalid,

        /// <summary>
        /// Entity property name too long. 
        /// </summary>
        PropertyNameTooLong,

        /// <summary>
        /// String representation of the entity value specified is too long.
        /// </summary>
        PropertyValueTooLarge,

        /// <summary>
        /// The specified table already exists. 
        /// </summary>
        TableAlreadyExists,

        /// <summary>
        /// The specified table exists, but is currently being deleted. 
        /// </summary>
        TableBeingDeleted,

        /// <summary>
        /// The specified table does not exist. 
        /// </summary>
        TableNotFound,

        /// <summary>
        /// Entity has more properties than what the type supports. 
        /// </summary>
        TooManyProperties,

        /// <summary>
        /// Operation failed because update condition specified in the request was not satisfied. 
        /// </summary>
        UpdateConditionNotSatisfied,

        /// <summary>
        /// X-Method header cannot be specified more than once.
        /// </summary>
        XMethodIncorrectCount,

        /// <summary>
        /// X-Method header must be specified with a POST request. 
        /// </summary>
        XMethodIncorrectValue,

        /// <summary>
        /// X-Method header cannot be specified for a non-POST request.
        /// </summary>
        XMethodNotUsingPost,

        /// <summary>
        /// Block specified does not exist in the blob's block list.
        /// </summary>
        InvalidBlobOrBlock,

        /// <summary>
        /// Block id is invalid.
        /// </summary>
        InvalidBlockId,

        /// <summary>
        /// Block list is invalid.
        /// </summary>
        InvalidBlockList,

        /// <summary>
        /// The container specified does not exist.
        /// </summary>
        ContainerNotFound,

        /// <summary>
        /// The specified blob does not exist.
        /// </summary>
        BlobNotFound,

        /// <summary>
        /// The specified container already exists.
        /// </summary>
        ContainerAlreadyExists,

        /// <summary>
        /// The specified container is disabled.
        /// </summary>
        ContainerDisabled,

        /// <summary>
        /// The specified container is being deleted.
        /// </summary>
        ContainerBeingDeleted,

        /// <summary>
        /// The specified Blob is already present.
        /// </summary>
        BlobAlreadyExists,

        /// <summary>
        /// Blob lease operation requires a valid lease id to be provided in the request.
        /// </summary>
        LeaseNotPresentWithBlobOperation,

        /// <summary>
        /// Container lease operation requires a valid lease id to be provided in the request.
        /// </summary>
        LeaseNotPresentWithContainerOperation,

        /// <summary>
        /// Operation failed because the valid lease id provided in the request expired.
        /// </summary>
        LeaseLost,

        /// <summary>
        /// Operation on blob failed because the valid lease id provided in the request is different from the active lease id.
        /// </summary>
        LeaseIdMismatchWithBlobOperation,

        /// <summary>
        /// Operation on container failed because the valid lease id provided in the request is different from the active lease id.
        /// </summary>
        LeaseIdMismatchWithContainerOperation,

        /// <summary>
        /// Operation cannot be performed using the specified lease id because the resource is not currently leased.
        /// </summary>
        LeaseIdMissing,

        /// <summary>
        /// Operation failed because lease operation was specified without specifying lease id in the request.
        /// </summary>
        LeaseNotPresentWithLeaseOperation,

        /// <summary>
        /// Operation failed because the lease id specified in the request is different from active lease id on the resource.
        /// </summary>
        LeaseIdMismatchWithLeaseOperation,

        /// <summary>
        /// The lease operation failed because a lease is already present.
        /// </summary>
        LeaseAlreadyPresent,

        /// <summary>
        /// The lease operation failed because it was attempted on an already broken lease.
        /// </summary>
        LeaseAlreadyBroken,

        /// <summary>
        /// Operation cannot be performed using the specified lease id because the Lease currently is either releasing or breaking.
        /// </summary>
        LeaseIsBrokenAndCannotBeRenewed,

        /// <summary>
        /// The Message particular request was too large to be encoded in the request.
        /// </summary>
        MessageTooLarge,

        /// <summary>
        /// Tableservice must support continuation markers when querying the Tables. 
        /// </summary>
        InvalidMarker,

        /// <summary>
        /// The Pop Receipt specified doesnt match the PopReceipt for the Message.
        /// </summary>
        PopReceiptMismatch,

        /// <summary>
        /// The specified queue does not exist.
        /// </summary>
        QueueNotFound,

        /// <summary>
        /// The specified Message does not exist.
        /// </summary>
        MessageNotFound,

        /// <summary>
        /// The specified queue is disabled.
        /// </summary>
        QueueDisabled,

        /// <summary>
        /// The specified queue already exists.
        /// </summary>
        QueueAlreadyExists,

        /// <summary>
        /// The specified Queue is being deleted.
        /// </summary>
        QueueBeingDeleted,

        /// <summary>
        /// Queue is not empty, returned from a Delete operation.
        /// </summary>
        QueueNotEmpty,

        /// <summary>
        /// SnapshotOperationRateExceeded.
        /// </summary>
        SnaphotOperationRateExceeded,

        /// <summary>
        /// Not Mapped Enum value returned from the server. This is the enum value that is sent back from a newer server to an older SDK..
        /// </summary>
        NotMappedAddEnumValue,

        /// <summary>
        /// AuthorizationPermissionMismatch.
        /// </summary>
        AuthorizationPermissionMismatch,

        /// <summary>
        /// AccountNotFound.
        /// </summary>
        AccountNotFound,

        /// <summary>
        /// AuthorizationFailure.
        /// </summary>
        AuthorizationFailure,

        /// <summary>
        /// InvalidBlobType.
        /// </summary>
        InvalidBlobType,

        /// <summary>
        /// SnapshotCountExceeded
        /// </summary>
        SnapshotCountExceeded,

        /// <summary>
        /// KeyVaultEncryptionKeyNotFound.
        /// </summary>
        KeyVaultEncryptionKeyNotFound,

        /// <summary>
        /// SequenceNumberConditionNotMet.
        /// </summary>
        SequenceNumberConditionNotMet,

        /// <summary>
        /// InvalidDuplicateRow.
        /// </summary>
        InvalidDuplicateRow,

        /// <summary>
        /// AccountRequiresHttps.
        /// </summary>
        AccountRequiresHttps,

        /// <summary>
        /// BlobImmutableDueToPolicy.
        /// </summary>
        BlobImmutableDueToPolicy,

        /// <summary>
        /// AccountQuotaExceeded.
        /// </summary>
        AccountQuotaExceeded,
    }
}
