/*
 * Copies the settings of one [PrimaryKey] attribute into read-only values beside the property they
 * belong to, so the row key code reads both from one object; TableHelper.PrimaryKeysPropertyCache
 * builds one for each attributed public property of a type.
 */
using System.Reflection;

namespace AzureStorageHelpers
{
    /// <summary>
    /// A [PrimaryKey] property with the rules its attribute sets for building the row key.
    /// </summary>
    internal class PrimaryKeyDescription
    {
        /// <summary>
        /// The attribute must not be null, since each setting is read from it here.
        /// </summary>
        public PrimaryKeyDescription(PropertyInfo property, PrimaryKeyAttribute attribute)
        {
            Property = property;
            // The cache sorts a type's descriptions by this value, lowest first, which fixes the
            // order of the parts in the row key.
            Ordinal = attribute.Ordinal;
            NormalizationAlgorithm = attribute.NormalizationAlgorithm;
            ShortenForEmulator = attribute.ShortenForEmulator;
            CaseInvariant = attribute.CaseInvariant;
            ReplaceSpecialChars = attribute.ReplaceSpecialChars;
            ShortenFromLastForEmulator = attribute.ShortenFromLastForEmulator;
            NormalizeForEmulator = attribute.NormalizeForEmulator;
        }

        public PropertyInfo Property { get; }
        public int Ordinal { get; }
        public HashingAlgorithm NormalizationAlgorithm { get; }
        public bool ShortenForEmulator { get; }
        public bool CaseInvariant { get; }
        public bool ReplaceSpecialChars { get; }
        public bool ShortenFromLastForEmulator { get; }
        public bool NormalizeForEmulator { get; }
    }
}
