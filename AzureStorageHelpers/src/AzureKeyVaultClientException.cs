/*
 * Reports an Azure Key Vault failure together with its service error code and HTTP status. It is
 * built either from a KeyVaultErrorException, which supplies both values, or from values passed in
 * explicitly. ToString puts the two values in front of the base text.
 */
using System;
using System.Net;

using Microsoft.Azure.KeyVault.Models;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Exception thrown by Azure KeyVault.
    /// </summary>
    public class AzureKeyVaultClientException : AzureStorageExceptionBase
    {
        /// <summary>
        /// Gets the error code returned by Azure KeyVault.
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Gets the <see cref="HttpStatusCode"/>.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// With no response, StatusCode keeps its default value of 0.
        /// </summary>
        internal AzureKeyVaultClientException(KeyVaultErrorException ex)
            : base(string.Empty, ex)
        {
            // The null-conditional chain leaves ErrorCode null when the body or its error is
            // missing.
            this.ErrorCode = ex.Body?.Error?.Code;
            if (ex.Response != null)
            {
                this.StatusCode = ex.Response.StatusCode;
            }
        }

        internal AzureKeyVaultClientException(string errorCode, HttpStatusCode statusCode, string errorMessage, Exception innerException)
            : base(errorMessage, innerException)
        {
            this.ErrorCode = errorCode;
            this.StatusCode = statusCode;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"KeyVaultClientException error code: {this.ErrorCode}, status code {this.StatusCode}. {base.ToString()}";
        }
    }
}
