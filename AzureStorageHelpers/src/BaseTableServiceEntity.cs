using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace AzureStorageHelpers
{
    public abstract class BaseTableServiceEntity :
        TableServiceEntity, IEntityKind
    {

        /// <summary>
        /// This property is not intended to be directly set - it will be automatically set by InsertOrReplaceAsync.
        /// It still needs to be public to make the call work
        /// (if we had a better mechanism than reflection we could make it internal).
        /// </summary> 
        public string CleanupActivityStatus { get; set; }

        /// 
        /// None of these properties are supposed to be directly set - 
        /// they will be automatically set by the call to MarkForDeletion.
        /// Please ignore them, they are only public because they need to.
        /// 
        public string DeletionStatus { get; set; }
        public DateTime? TimeOfDeletion { get; set; }
        /// <summary>
        /// Each derived record must supply its own kind, which the IEntityKind interface exposes.
        /// </summary>
        public abstract string KindOfEntity { get; set; }

        /// <summary>
        /// Parameterless constructor passes null keys, so the keys must be assigned before the
        /// entity is written; the pending cleanup status is still set.
        /// </summary>
        public BaseTableServiceEntity() : this(null, null) { }

        public BaseTableServiceEntity(string partitionKey,
                                      string rowKey)
                            : base(partitionKey, rowKey)
        {
            // Every new entity starts with the Pending cleanup status; this value is stored as the
            // enum name text, not a number.
            this.CleanupActivityStatus = AzureStorageHelpers.CleanupActivityStatus.Pending.ToString();
        }

        /// <summary>
        /// Carries only the keys and the cleanup status, so writing it touches that one column and
        /// leaves the other properties of the row as they are.
        /// </summary>
        [UpdaterEntity]
        internal class CleanupActivityStatusUpdate : TableServiceEntity
        {
            public CleanupActivityStatusUpdate(string partitionKey,
                                               string rowKey)
                                : base(partitionKey, rowKey)
            {
            }
            public string CleanupActivityStatus { get; set; }
        }

        /// <summary>
        /// Carries only the keys and the two deletion columns, so marking a row for deletion does
        /// not overwrite the rest of its properties.
        /// </summary>
        [UpdaterEntity]
        internal class MarkForDeletionUpdate : TableServiceEntity
        {
            public MarkForDeletionUpdate(string partitionKey,
                                         string rowKey)
                                : base(partitionKey, rowKey)
            {
            }
            public string DeletionStatus { get; set; }
            public DateTime? TimeOfDeletion { get; set; }
        }
    }
}
