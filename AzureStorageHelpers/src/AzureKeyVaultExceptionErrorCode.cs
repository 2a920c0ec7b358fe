namespace AzureStorageHelpers
{
    using Microsoft.Azure.KeyVault;
    using Microsoft.Rest.Azure;
    using System;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Azure Key Vault Exception Error Codes.
    /// </summary>
    public enum AzureKeyVaultExceptionErrorCode
    {
        /// <summary>
        /// SecretNotFound.
        /// </summary>
        SecretNotFound,

        /// <summary>
        /// ClientUnauthorized.
        /// </summary>
        ClientUnauthorized,

        /// <summary>
        /// CertificateNotFound.
        /// </summary>
        CertificateNotFound,
    }
}
