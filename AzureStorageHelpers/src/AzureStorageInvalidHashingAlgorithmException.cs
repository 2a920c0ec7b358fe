/*
 * Exception for an entity property that names a hashing algorithm the library does not recognise;
 * it keeps the algorithm, property and entity kind, and builds Message from them on every read.
 */
namespace AzureStorageHelpers
{
    public class AzureStorageInvalidHashingAlgorithmException : AzureStorageExceptionBase
    {
        public AzureStorageInvalidHashingAlgorithmException(string propertyName, string kindOfEntity, string algorithmName)
            : base()
        {
            PropertyName = propertyName;
            KindOfEntity = kindOfEntity;
            AlgorithmName = algorithmName;

            Data.Add("ErrorCode", "AzureStorageInvalidHashingAlgorithmException");
        }

        public override string Message
        {
            get
            {
                // For example, "MD4", "Hash", "User" gives "Unknown hashing algorithm MD4 used for
                // property Hash in entity User."
                return string.Format(@"Unknown hashing algorithm {0} used for property {1} in entity {2}.", AlgorithmName, PropertyName, KindOfEntity);
            }
        }

        public string AlgorithmName { get; private set; }

        public string PropertyName { get; private set; }

        public string KindOfEntity { get; private set; }
    }
}
