/*
 * Exception for an entity whose primary key property is null; Message is built on each read from
 * the property name and entity kind.
 */
namespace AzureStorageHelpers
{
    public class AzureStoragePrimaryKeyPropertyNullException : AzureStorageExceptionBase
    {
        public AzureStoragePrimaryKeyPropertyNullException(string propertyName, string kindOfEntity)
            : base()
        {
            PropertyName = propertyName;
            KindOfEntity = kindOfEntity;
            Data.Add("ErrorCode", "AzureStoragePrimaryKeyPropertyNullException");
        }

        public override string Message
        {
            get
            {
                // For example, "RowKey" and "Order" give "Primary key property RowKey is null in
                // entity Order."
                return string.Format(@"Primary key property {0} is null in entity {1}.", PropertyName, KindOfEntity);
            }
        }

        public string PropertyName { get; private set; }

        public string KindOfEntity { get; private set; }
    }
}
