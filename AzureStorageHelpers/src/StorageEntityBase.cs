namespace AzureStorageHelpers
{
    using System;
    using Microsoft.WindowsAzure.Storage.Table;

    /// <summary>
    /// An optional attribute that can be applied on top of some property declaration to mark it
    /// as the PrimaryKey.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PrimaryKeyAttribute"/> class.
        /// </summary>
        public PrimaryKeyAttribute(
            int ordinal,
            bool shortenForEmulator = false,
            HashingAlgorithm normalizationAlgorithm = HashingAlgorithm.None,
            bool caseInvariant = false,
            bool replaceSpecialChars = false,
            bool shortenFromLastForEmulator = false,
            bool normalizeForEmulator = false)
        {
            // The ordinal gives this property's position when several key properties are combined.
            Ordinal = ordinal;
            ShortenForEmulator = shortenForEmulator;
            NormalizationAlgorithm = normalizationAlgorithm;
            CaseInvariant = caseInvariant;
            ReplaceSpecialChars = replaceSpecialChars;
            ShortenFromLastForEmulator = shortenFromLastForEmulator;
            NormalizeForEmulator = normalizeForEmulator;
        }

        /// <summary>
        /// Shortcut for the case-only form; all other options keep their defaults.
        /// </summary>
        public PrimaryKeyAttribute(int ordinal, bool caseInvariant)
            : this(
                  ordinal,
                  shortenForEmulator: false,
                  normalizationAlgorithm: HashingAlgorithm.None,
                  caseInvariant: caseInvariant,
                  replaceSpecialChars: false)
        {
        }

        public int Ordinal { get; private set; }

        /// <summary>
        /// Gets a value indicating whether PartitionKey string needs to be normalized so that its size remains in the limits that can be created in the Azure Storage Emulator.
        /// This is required because the Azure Storage Emulator supports runtime schema validation wherein it restricts the size of a given partition/row key string being
        /// created.
        /// </summary>
        public bool ShortenForEmulator { get; private set; }

        /// <summary>
        /// Gets a value indicating whether PartitionKey needs to be normalized using some algorithm before storing it in the table. This could be required
        /// because some PartitionKey values may not appeal as valid PartitionKey values.
        /// </summary>
        public HashingAlgorithm NormalizationAlgorithm { get; private set; }

        /// <summary>
        /// Gets a value indicating whether PartitionKey string needs to be case lowered/upcased for storing it in the table.
        /// This could be required because the PartitionKeys can be presented in different cases ex: "Abc", "abc" and "ABC" should end
        /// up mapping to the same PartitionKey (that could further get normalized).
        /// </summary>
        public bool CaseInvariant { get; private set; }

        /// <summary>
        /// Gets a value indicating whether PartitionKey string needs to be stripped of special characters before storing in table.
        /// </summary>
        public bool ReplaceSpecialChars { get; private set; }

        /// <summary>
        /// Together with ShortenForEmulator, these flags say how the key is cut when emulator size
        /// limits apply.
        /// </summary>
        public bool ShortenFromLastForEmulator { get; private set; }

        /// <summary>
        /// Applies a normalization step only when running against the emulator.
        /// </summary>
        public bool NormalizeForEmulator { get; private set; }
    }

    /// <summary>
    /// An optional attribute that can be applied on top of a StorageEntity type to mark it as a Entity that doesn't
    /// workwell with Queries over PartitionKey/RowKey properties.
    /// </summary>
    /// <remarks>
    /// This attribute disables all forms of queries over <see cref="StorageEntityBase.RowKey"/> properties of an
    /// entity because the query translation is not aware of custom serialization/deserialization overrides.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class SearchOffPrimaryKeyEntityAttribute : Attribute
    {
        /// <summary>
        /// A marker with no data; only its presence on the class matters.
        /// </summary>
        public SearchOffPrimaryKeyEntityAttribute()
        {
        }
    }

    /// <summary>
    /// An optional attribute that can be applied on top of StorageEntity type to mark that queries running through a
    /// <see cref="TableQuery{TElement}"/> also ensure that the trip to the server always fetches PartitionKey/RowKey
    /// properties.
    /// </summary>
    /// <remarks>
    /// This attribute can be only combined with <see cref="SearchOffPrimaryKeyEntityAttribute"/>
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class FetchAfterPrimaryKeyEntityAttribute : Attribute
    {
        /// <summary>
        /// Meant to be used together with SearchOffPrimaryKeyEntityAttribute, as the summary
        /// states.
        /// </summary>
        public FetchAfterPrimaryKeyEntityAttribute()
        {
        }
    }

    /// <summary>
    /// Marks a type as an Entity that is updated on the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class UpdaterEntityAttribute : Attribute
    {
        public UpdaterEntityAttribute()
        {
        }
    }

    /// <summary>
    /// Inheritable attribute that is applied to any class derived from <see cref="StorageEntityBase"/> to flag that properties decorated with
    /// <see cref="OptionalViewableAttribute"/> that are <see cref="String"/> type should be serialized and deserialized as a chunked set of
    /// 32Kb string parts instead of a 32Kb UTF string as supported by AzureTable.
    /// </summary>
    /// <remarks>
    /// This attribute only affects serialization and deserialization. Any entity with this attribute cannot support members that are System.Type type, as per:
    /// <see href="https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.cosmos.table.tableentity.readuserobject?view=azure-dotnet-legacy"/>
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class UsesLargeStringAttribute : Attribute
    {
        /// <summary>
        /// Inherited, so every derived entity class also gets the chunked string serialization.
        /// </summary>
        public UsesLargeStringAttribute()
        {
        }
    }

    /// <summary>
    /// Marks a type as an <see cref="TableEntity"/> generated by deployment.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class DeploymentEntityAttribute : Attribute
    {
        public DeploymentEntityAttribute()
        {
        }
    }

    /// <summary>
    /// An attribute that can be applied on top of <see cref="StorageEntityBase"/> type to mark that the deriving type inherits schema from the
    /// <see cref="BaseType"/> provided.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ExtendsEntityAttribute : Attribute
    {
        /// <summary>
        /// A null base type is not rejected here.
        /// </summary>
        public ExtendsEntityAttribute(Type baseType)
        {
            BaseType = baseType;
        }

        /// <summary>
        /// Has a public setter, unlike the other attributes, so it can be changed after
        /// construction.
        /// </summary>
        public Type BaseType { get; set; }
    }

    /// <summary>
    /// Marks a derived class of <see cref="StorageEntityKeyHolderBase"/> to query on the current type instead of it's strongly
    /// typed parent type.
    /// </summary>
    /// <remarks>
    /// This should be used for a type that acts as a parent type of <see cref="ExtendsEntityAttribute.BaseType"/> and requires to query for the number
    /// of entities of itself type, as the translation layer will automatically query for it's parent type (due to the inheritance mapping) instead of
    /// the actual type.
    ///
    /// This attribute must be further combined <see cref="SearchOffPrimaryKeyEntityAttribute"/> in-order to ensure that no
    /// queries get issued over the <see cref="StorageEntityBase.RowKey"/> properties against this type.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class QueryAccessor : Attribute
    {
        /// <summary>
        /// Applied to properties, even though the summary speaks of marking a type.
        /// </summary>
        public QueryAccessor()
        {
        }
    }

    /// <summary>
    /// Use this attribute to force a specific separator to be used when constructing a RowKey for an Entity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class RowKeySeparatorOverrideAttribute : Attribute
    {
        /// <summary>
        /// Only one separator is allowed for each class, and it is not inherited.
        /// </summary>
        public RowKeySeparatorOverrideAttribute(char separator)
        {
            Separator = separator;
        }

        public char Separator { get; private set; }
    }
}
