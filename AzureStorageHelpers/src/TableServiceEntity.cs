using LoggerInterface;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Serve a base class for persistent Azure entity which contains helper functions handling large string together with parent class TableEntity.
    /// It overwrite the ReadEntity and WriteEntity functions of TableEntity to read or write large string attribute.
    /// All application entity to be persist should inherit from this class to enable large string attributes
    /// </summary>
    public abstract class TableServiceEntity : TableEntity
    {
        #region constructor

        /// <summary>
        /// Construct an entity.
        /// </summary>
        protected TableServiceEntity()
            : base()
        {
        }

        /// <summary>
        /// Construct an entity given a partition key and row key.
        /// </summary>
        /// <param name="partitionKey">The partition key</param>
        /// <param name="rowKey">The row key</param>
        protected TableServiceEntity(string partitionKey, string rowKey)
            : base(partitionKey, rowKey)
        {
        }

        #endregion

        /// <summary>
        /// Implementing the entity read function of TableEntity class. 
        /// On top of the parent function, it deserialize data from the blaob string to string content of large string attributes.
        /// </summary>
        /// <param name="properties">The property of the entity which is read from the storage table.</param>
        /// <param name="operationContext">Operation Context for the request</param>
        public override void ReadEntity(IDictionary<string, EntityProperty> properties, OperationContext operationContext)
        {
            // The base class fills PartitionKey and the plain properties first; the blob container
            // name below is derived from PartitionKey, so this order is required.
            base.ReadEntity(properties, operationContext);
            ReadHandler(properties);
        }

        /// <summary>
        /// Overwrite the entity write function of the TableEntity class.
        /// On top of the parent function, it adds the serialization of content of large string attributes as blob.
        /// </summary>
        /// <param name="operationContext">Operation Context for the request</param>
        /// <returns>An IDictionary of the table entity, representing the translation to be performed on write.</returns>
        public override IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
        {
            // Large-string properties are added after the base dictionary, so Add throws if the
            // base already wrote a property of the same name.
            IDictionary<string, EntityProperty> properties = base.WriteEntity(operationContext);
            foreach (KeyValuePair<string, EntityProperty> pair in this.WriteHandler())
            {
                properties.Add(pair.Key, pair.Value);
            }

            return properties;
        }

        #region Private Helpers for TableEntity

        private void ReadHandler(IDictionary<string, EntityProperty> properties)
        {
            Type type = GetType();
            if (!type.UsesLargeString())
                return;

            foreach (PropertyInfo info in type.GetLargeStringProperties())
            {
                foreach (KeyValuePair<string, EntityProperty> pair in properties)
                {
                    if (pair.Key == info.Name)
                    {
                        LargeString largeString = new LargeString();
                        // The row holds only the blob name; an empty or whitespace name leaves the
                        // property unset rather than downloading.
                        largeString.BlobName = pair.Value.StringValue;
                        if (!string.IsNullOrWhiteSpace(largeString.BlobName))
                        {
                            var blobHelper = new BlobHelper(AzureCloudStorageAccount.FromConnectionString(TableHelper.GetConnectionStringFromContext()));
                            var container = blobHelper.GetContainer(PartitionKey.ToContainerName());
                            try
                            {                            
                                largeString.Content = blobHelper.DownloadTextBlob(container, largeString.BlobName);
                            }
                            catch (Exception e)
                            {
                                AzureStorageHelperLibrary.Trace.LogError(CallInfo.Site(), "Exception trying to download for blob {0} from container: {1}. Message: {2}.", largeString.BlobName, container.Name, e.Message);
                                // A failed download fails the whole read instead of returning an
                                // entity with missing content.
                                throw new AzureStorageLargeStringException(this, e);
                            }

                            info.SetValue(this, largeString, null);
                            // Cleanup runs only after the property is set, and its own failures
                            // are logged, never thrown, so they cannot fail the read.
                            RemoveStaleLargeStringBlobs(type.Name, info.Name, largeString, container);
                        }
                    }
                }
            }
        }

        private IDictionary<string, EntityProperty> WriteHandler()
        {
            Dictionary<string, EntityProperty> properties = new Dictionary<string, EntityProperty>();
            Type type = GetType();
            if (!type.UsesLargeString())
                return properties;

            foreach (PropertyInfo info in type.GetLargeStringProperties())
            {
                var largeString = (LargeString)info.GetValue(this, null);
                // Unchanged or null content is not uploaded and no property is emitted, so the row
                // keeps whatever blob name it already had.
                if (largeString != null && largeString.Content != null && largeString.ContentChanged)
                {
                    string entityKind = string.Format(BlobStorageConstants.BlobDirectoryNameFormat, type.Name, RowKey, info.Name);
                    // Every write uses a fresh GUID name, so a new blob never overwrites the one
                    // other readers may still reference; old copies are removed later by
                    // RemoveStaleLargeStringBlobs.
                    largeString.BlobName = string.Format(BlobStorageConstants.BlobNameFormat, entityKind, Guid.NewGuid().ToString());
                    var blobHelper = new BlobHelper(AzureCloudStorageAccount.FromConnectionString(TableHelper.GetConnectionStringFromContext()));
                    // Against the emulator, names over 256 characters are cut to 256, which can
                    // trim the GUID; the assert checks the directory part plus separator leaves
                    // room for it.
                    if (blobHelper.IsLoopback && largeString.BlobName.Length > BlobStorageConstants.MaxBlobNameLengthEmulator)
                    {
                        AzureStorageHelperLibrary.Trace.DebugAssert(CallInfo.Site(), entityKind.Length + 1 < (BlobStorageConstants.MaxBlobNameLengthEmulator - 5), "directoryName {0} exceeds blob name length ({1}) in emulator.", entityKind, BlobStorageConstants.MaxBlobNameLengthEmulator);
                        largeString.BlobName = largeString.BlobName.Substring(0, BlobStorageConstants.MaxBlobNameLengthEmulator);
                    }

                    AzureCloudBlobContainer container = blobHelper.CreateContainer(PartitionKey.ToContainerName());
                    // The blob is uploaded before the row is written, so a stored row never points
                    // at a blob that does not exist yet.
                    blobHelper.UploadTextBlob(container, largeString.BlobName, largeString.Content);
                    properties.Add(info.Name, EntityProperty.GeneratePropertyForString(largeString.BlobName));
                }
            }

            return properties;
        }

        /// <summary>
        /// Deletes older blobs under the same type/row/property directory, keeping the blob the row
        /// currently references.
        /// </summary>
        private void RemoveStaleLargeStringBlobs(string entityTypeName, string propertyName, LargeString largeString, AzureCloudBlobContainer container)
        {
            try
            {
                var currentReference = container.Container.GetBlockBlobReference(largeString.BlobName);
                currentReference.FetchAttributes();
                var entityKind = string.Format(BlobStorageConstants.BlobDirectoryNameFormat, entityTypeName, RowKey, propertyName);
                var directory = container.Container.GetDirectoryReference(entityKind);
                // Blob will delete at least 30 mintues after ownership is lost
                // So we let the blob alive for 30 mintues.
                DateTime lastModify = currentReference.Properties.LastModified.Value.UtcDateTime;
                // Cleanup waits until the current blob is over 30 minutes old, giving writers that
                // lost the race time before their blobs are removed; e.g. a blob modified at 10:00
                // allows cleanup from 10:30 on.
                if (lastModify.AddMinutes(30) < DateTime.UtcNow)
                {
                    foreach (var item in directory.ListBlobs(true))
                    {
                        try
                        {
                            // A non-block blob in the directory makes this cast throw, which is
                            // logged and skipped for that item only.
                            var blobReference = (CloudBlockBlob)item;
                            if (blobReference.Name.Equals(currentReference.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Only blobs strictly older than the current one are deleted, so a
                            // newer blob from a concurrent write survives.
                            if (blobReference.Properties.LastModified < lastModify && blobReference.DeleteIfExists())
                            {
                                AzureStorageHelperLibrary.Trace.LogInfo(CallInfo.Site(), "Older blob '{0}' from container '{1}' was deleted. Corresponding reference blob was '{2}'.",
                                    blobReference.Name,
                                    PartitionKey,
                                    currentReference.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            AzureStorageHelperLibrary.Trace.LogException(CallInfo.Site(), e, "Exception trying to delete orphaned blob for blob {0}, container: {1}.", largeString.BlobName, container.Name);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                AzureStorageHelperLibrary.Trace.LogException(CallInfo.Site(), exception, "Exception trying to delete orphaned blobs for blob {0}, container: {1}.", largeString.BlobName, container.Name);
            }
        }

        #endregion
    }
}
