namespace AzureStorageHelpers
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Represents the set of supported hashing algorithms.
    /// </summary>
    [DefaultValue(None)]
    public enum HashingAlgorithm
    {
        /// <summary>
        /// No hash supported.
        /// </summary>
        None,
        /// <summary>
        /// SHA1 hash algorithm.
        /// <remarks> This is deprecated by Microsoft, only for back compatibility.</remarks>
        /// </summary>
        [Obsolete("This is deprecated by Microsoft, only for back compatibility.")]
        SHA1,
        /// <summary>
        /// SHA256 hash algorithm.
        /// </summary>
        SHA256
    }
}
