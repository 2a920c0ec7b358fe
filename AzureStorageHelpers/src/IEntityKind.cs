namespace AzureStorageHelpers
{
    /// <summary>
    /// General interface to be implemented by any entities subject
    /// to cleanup. This will never be enforced via an inheritence
    /// relationship so that existing classes can have this property;
    /// it is a convention based on the fact that classes that require 
    /// cleanup support all runtime invocations from the same peristence 
    /// library. If the calling library ever begins to support 
    /// heterogeneous runtimes then everything could be made explicit.
    /// </summary>
    internal interface IEntityKind
    {
        /// <summary>
        /// Kept as a convention rather than required by inheritance, so existing entity classes can
        /// supply it without changing their base type.
        /// </summary>
        string KindOfEntity { get; set; }
    }
}
