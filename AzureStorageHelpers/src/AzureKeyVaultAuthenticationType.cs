namespace AzureStorageHelpers
{
    using Microsoft.Azure.KeyVault;
    using System.Collections.Concurrent;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    ///  Azure Key Value Configuration.
    /// </summary>
    internal enum AzureKeyVaultAuthenticationType
    {
        /// <summary>
        ///  Certificate.
        /// </summary>
        Certificate,

        /// <summary>
        ///  Secret.
        /// </summary>
        Secret,
    }
}
