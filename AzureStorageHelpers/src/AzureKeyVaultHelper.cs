using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using LoggerInterface;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Identity.Client;
using Microsoft.Rest.Azure;

using Polly;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Helper class to be used for Azure KeyVault REST API related operations.
    /// </summary>
    public class AzureKeyVaultHelper
    {
        private KeyVaultClient keyVaultClient;

        private Policy retryPolicy;

        /// <summary>
        /// This policy is shared by every helper created without its own policy. It retries only on
        /// task cancellation or on a name-resolution failure found in the InnerException. There are
        /// 3 retries, so at most 4 attempts. Each wait is 10 s plus 0–4 whole seconds, because
        /// Next's upper bound is exclusive, giving waits of 10–14 s and at most 42 s in total.
        /// </summary>
        private static Policy defaultRetryPolicy = Policy
            .Handle<Exception>(e => AzureStorageHelperUtils.IsTaskCancelledException(e)
                || (e.InnerException as WebException)?.Status == WebExceptionStatus.NameResolutionFailure)
            .WaitAndRetry(
                retryCount: 3,
                sleepDurationProvider: retryAttempt =>
                {
                    var jitterer = new Random();
                    return TimeSpan.FromSeconds(10) + TimeSpan.FromSeconds(jitterer.Next(0, 5));
                },
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    // OperationKey is the operation name passed to Context by the Perform methods.
                    AzureStorageHelperLibrary.Trace.LogWarning(CallInfo.Site(), $"Hit task cancelled (or) name resolution failure exception while performing operation: {context.OperationKey}. Retrying after " +
                        $"{timeSpan}. RetryCount: {retryCount}.");
                });

        /// <summary>
        /// Instantiate a new instance of <see cref="AzureKeyVaultHelper"/> using the provided <paramref name="azureKeyVaultClient"/> to interact with
        /// the provided Azure KeyVault.
        /// </summary>
        /// <param name="keyVaultUri">Azure KeyVault Uri.</param>
        /// <param name="azureKeyVaultClient">
        ///     Helper class that internally creates and exposes an instance of <see cref="KeyVaultClient"/> which uses the Azure AD authentication provider, 
        ///     MSAL to acquire access tokens.
        /// </param>
        /// <param name="retryPolicy">
        ///     The retry policy to be used for Azure Key Vault operations. If none specified then default retry policy will be used.
        /// </param>
        public AzureKeyVaultHelper(string keyVaultUri, AzureKeyVaultClient azureKeyVaultClient, Policy retryPolicy = null)
        {
            this.KeyVaultUri = keyVaultUri;
            this.keyVaultClient = azureKeyVaultClient.KeyVaultClient;
            // A null policy selects the shared default. A caller-supplied policy decides alone
            // which exceptions are retried.
            this.retryPolicy = retryPolicy ?? defaultRetryPolicy;
        }

        /// <summary>
        /// Gets the KeyVault Uri.
        /// </summary>
        public string KeyVaultUri { get; }

        /// <summary>
        /// Creates a new or updates an existing secret in the Key Vault using the specified key and value.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret in the Key Vault.</param>
        /// <param name="value">The value of the secret to be created or updated in the Key Vault.</param>
        public void AddOrUpdateSecret(string key, string value)
        {
            // GetAwaiter().GetResult() blocks and rethrows the original exception rather than an
            // AggregateException, so the translation in PerformKeyVaultOperation sees it directly.
            this.PerformKeyVaultOperation(() => this.keyVaultClient.SetSecretAsync(this.KeyVaultUri, key, value).GetAwaiter().GetResult(), nameof(this.AddOrUpdateSecret));
        }

        /// <summary>
        /// Fetches the secret value corresponding to the secret in Key Vault <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret.</param>
        /// <returns>A string corresponding to the secret value in Key Vault. Throws an exception if not secret is not found in Key Vault for the provided <paramref name="key"/>.</returns>
        public string GetSecret(string key)
        {
            // Unlike GetSecretAsync, a missing secret surfaces here as
            // AzureKeyVaultClientException and is not returned as null.
            return this.PerformKeyVaultOperation(() => this.keyVaultClient.GetSecretAsync(this.KeyVaultUri, key).GetAwaiter().GetResult(), nameof(this.GetSecret)).Value;
        }

        public List<string> ListSecretNames()
        {
            return this.ListSecretNamesAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes the secret corresponding to the secret in Key Vault <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret in Key Vault.</param>
        public void DeleteSecret(string key)
        {
            // A SecretNotFound error is swallowed, so deleting an absent secret succeeds.
            // DeleteSecretAsync does not do this and throws instead.
            try
            {
                this.PerformKeyVaultOperation(() => this.keyVaultClient.DeleteSecretAsync(this.KeyVaultUri, key).GetAwaiter().GetResult(), nameof(this.DeleteSecret));
            }
            catch (AzureKeyVaultClientException authExp) when (authExp.ErrorCode == AzureKeyVaultExceptionErrorCode.SecretNotFound.ToString())
            {
                // swallow.
            }
        }

        /// <summary>
        /// Asynchronously creates a new or updates an existing secret in the Key Vault using the specified key and value.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret in the Key Vault.</param>
        /// <param name="value">The value of the secret to be created or updated in the Key Vault.</param>
        /// <returns>A task representing the asynchronous action.</returns>
        public async Task<SecretBundle> AddOrUpdateSecretAsync(string key, string value)
        {
            return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.SetSecretAsync(this.KeyVaultUri, key, value), nameof(this.AddOrUpdateSecretAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously fetches the secret value corresponding to the secret in Key Vault <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret.</param>
        /// <returns>A task representing the asynchronous action containing a string corresponding to the secret value in Key Vault. 
        /// Throws an exception if not secret is not found in Key Vault for the provided <paramref name="key"/>.</returns>
        public async Task<SecretBundle> GetSecretAsync(string key)
        {
            try
            {
                return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetSecretAsync(this.KeyVaultUri, key), nameof(this.GetSecretAsync)).ConfigureAwait(false);
            }
            catch (AzureKeyVaultClientException authExp) when (authExp.ErrorCode == AzureKeyVaultExceptionErrorCode.SecretNotFound.ToString())
            {
                return null;
            }
        }

        /// <summary>
        /// Asynchronously fetches names of all the secrets in the Key Vault 
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>List of secret names.</returns>
        public async Task<List<string>> ListSecretNamesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var secretNames = new List<string>();
            IPage<SecretItem> pagedSecrets = await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetSecretsAsync(this.KeyVaultUri, cancellationToken: cancellationToken), nameof(this.ListSecretNamesAsync)).ConfigureAwait(false);
            // Results are paged. The loop stops when the page is null or has an empty or
            // whitespace NextPageLink. Each page request is retried on its own, so a failure on a
            // later page discards the names already gathered.
            while (pagedSecrets != null)
            {
                foreach (var secret in pagedSecrets)
                {
                    secretNames.Add(secret.Identifier.Name);
                }

                if (string.IsNullOrWhiteSpace(pagedSecrets.NextPageLink))
                {
                    break;
                }

                // The lambda reads pagedSecrets when it runs. The variable is reassigned only
                // after the call completes, so every retry requests the same next page.
                pagedSecrets = await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetSecretsNextAsync(pagedSecrets.NextPageLink, cancellationToken), nameof(this.ListSecretNamesAsync)).ConfigureAwait(false);
            }

            return secretNames;
        }

        /// <summary>
        /// Asynchronously deletes the secret corresponding to the secret in Key Vault <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key uniquely identifying the secret in Key Vault.</param>
        /// <returns>A task representing the asynchronous action.</returns>
        public async Task<SecretBundle> DeleteSecretAsync(string key)
        {
            return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.DeleteSecretAsync(this.KeyVaultUri, key), nameof(this.DeleteSecretAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Import an existing certificate into Azure KeyVault as a certificate.
        /// </summary>
        /// <param name="certName">The certificate name to be imported.</param>
        /// <param name="base64EncodedCertificate">The certificate in Base64Encoded format.</param>
        /// <returns>Task representing the asynchronous operation containing <see cref="CertificateBundle"/> result from the operation.</returns>
        public async Task<CertificateBundle> ImportCertificateAsync(string certName, string base64EncodedCertificate)
        {
            return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.ImportCertificateAsync(this.KeyVaultUri, certName, base64EncodedCertificate), nameof(this.ImportCertificateAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously fetches the certificate corresponding to the certificate in Key Vault <paramref name="certName"/>.
        /// </summary>
        /// <param name="certName">The certificate name uniquely identifying the certificate.</param>
        /// <returns>A task representing the asynchronous action containing <see cref="CertificateBundle"/> corresponding to the certificate value in Key Vault. 
        /// Returns null if no certificate is found in Key Vault for the provided <paramref name="certName"/>.</returns>
        public async Task<CertificateBundle> GetCertificateAsync(string certName)
        {
            try
            {
                return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetCertificateAsync(this.KeyVaultUri, certName), nameof(this.GetCertificateAsync)).ConfigureAwait(false);
            }
            catch (AzureKeyVaultClientException authExp) when (authExp.ErrorCode == AzureKeyVaultExceptionErrorCode.CertificateNotFound.ToString())
            {
                return null;
            }
        }

        /// <summary>
        /// Asynchronously deletes the certificate corresponding to the secret in Key Vault <paramref name="certName"/>.
        /// </summary>
        /// <param name="certName">The certificate name uniquely identifying the secret in Key Vault.</param>
        /// <returns>A task representing the asynchronous action.</returns>
        public async Task<CertificateBundle> DeleteCertificateAsync(string certName)
        {
            return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.DeleteCertificateAsync(this.KeyVaultUri, certName), nameof(this.DeleteCertificateAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously creates a new certificate. If this is the first version, the certificate resource is created. This operation requires the certificates/create permission.
        /// </summary>
        /// <param name="certificateName">Certificate name to be created for the new certificate</param>
        /// <param name="certificatePolicy">Policy to be used for the new certificate <see cref="CertificatePolicy"/></param>
        /// <param name="certificateAttributes">Certificate attributes for the new certificate <see cref="CertificateAttributes"/></param>
        /// <param name="tags">A set of tags. Application-specific metadata in the form of key-value pairs.</param>
        /// <returns>Returns the CertificateBundle for the new certificate or null if not found.</returns>
        public async Task<CertificateBundle> CreateCertificateAsync(
            string certificateName, 
            CertificatePolicy certificatePolicy, 
            CertificateAttributes certificateAttributes = null,
            IDictionary<string, string> tags = null)
        {
            // Creation returns a pending operation rather than the certificate. The bundle is
            // obtained by polling until the operation leaves the in-progress state.
            CertificateOperation certificateOperation = await this.PerformKeyVaultOperationAsync(() =>
                this.keyVaultClient.CreateCertificateAsync(
                    this.KeyVaultUri,
                    certificateName,
                    certificatePolicy,
                    certificateAttributes,
                    tags),
                nameof(this.CreateCertificateAsync)).ConfigureAwait(false);

            return await this.PollForCertificateOperationAsync(certificateOperation).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously get the policy for the certificate. Requires the certificates/get permission.
        /// </summary>
        /// <param name="certificateName">The name of the certificate.</param>
        /// <returns>Returns the policy for the certificate or throws an exception if not found.</returns>
        public async Task<CertificatePolicy> GetCertificatePolicyAsync(string certificateName)
        {
            return await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetCertificatePolicyAsync(this.KeyVaultUri, certificateName), nameof(this.GetCertificatePolicyAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// Exports the certificate.
        /// </summary>
        /// <param name="certificateName">Certificate name.</param>
        /// <returns>X509 Certificate.</returns>
        public async Task<X509Certificate2> ExportCertificateAsync(string certificateName)
        {
            // The exportable certificate, including its private key, is read from the secret that
            // has the same name as the certificate. A missing secret is reported here because
            // GetSecretAsync returns null.
            SecretBundle secretBundle = await this.GetSecretAsync(certificateName).ConfigureAwait(false);
            if (secretBundle == null)
            {
                throw new Exception($"Cannot find a secret with name '{certificateName}'.");
            }

            if (secretBundle.ContentType.Equals("application/x-pkcs12", StringComparison.OrdinalIgnoreCase))
            {
                var collection = new X509Certificate2Collection();
                // Passing a null password assumes the PFX has no password. Exportable allows the
                // private key to be exported again from the returned object.
                collection.Import(Convert.FromBase64String(secretBundle.Value), null, X509KeyStorageFlags.Exportable);
                // Single throws if the PFX holds zero certificates with a private key, or more
                // than one.
                return collection.Cast<X509Certificate2>().Single(x => x.HasPrivateKey);
            }
            else
            {
                throw new Exception($"Certificate format is not supported. Content type: {secretBundle.ContentType}.");
            }
        }

        /// <summary>
        /// Polling waits 10 s between status checks and has no upper bound. It ends only when the
        /// status is no longer "inprogress". Thread.Sleep blocks the calling thread during each
        /// wait.
        /// </summary>
        private async Task<CertificateBundle> PollForCertificateOperationAsync(CertificateOperation certificateOperation)
        {
            CertificateBundle certificateBundle = null;
            string certName = certificateOperation.CertificateOperationIdentifier.Name;
            do
            {
                // Each status query goes through the retry policy, so a transient failure does not
                // abort a long-running creation.
                certificateOperation = await this.PerformKeyVaultOperationAsync(() => this.keyVaultClient.GetCertificateOperationAsync(this.KeyVaultUri, certName), 
                    nameof(this.PollForCertificateOperationAsync)).ConfigureAwait(false);
                if (certificateOperation.Status.Equals("inprogress", StringComparison.OrdinalIgnoreCase))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                else
                {
                    break;
                }
            } while (true);

            // Any final status other than "completed", such as a failed or cancelled operation,
            // becomes an exception that carries the service's error details.
            if (certificateOperation.Status.Equals("completed", StringComparison.OrdinalIgnoreCase))
            {
                // The certificate is looked up again by name, so this returns null if it was
                // removed between completion and the lookup.
                certificateBundle = await this.GetCertificateAsync(certName).ConfigureAwait(false);
            }
            else
            {
                throw new Exception($"Certificate operation returned an unexpected result. Status: {certificateOperation.Status}, " +
                    $"ErrorCode: {certificateOperation.Error.Code}, ErrorMessage: {certificateOperation.Error.Message}, " +
                    $"InnerErrorCode: {certificateOperation.Error.InnerError?.Code}, InnerErrorMessage: {certificateOperation.Error.InnerError?.Message}");
            }

            return certificateBundle;
        }

        private T PerformKeyVaultOperation<T>(Func<T> keyVaultOperation, string operationName)
        {
            // The translation runs inside the policy delegate, so the retry predicate sees the
            // translated exception. A custom policy must match on AzureKeyVaultClientException or
            // on the exception's InnerException.
            return this.retryPolicy.Execute((ctx) =>
            {
                try
                {
                    return keyVaultOperation();
                }
                catch (Exception exp)
                {
                    // Key Vault errors are checked before token errors. A nested
                    // KeyVaultErrorException therefore wins even if an MsalException is also
                    // present in the chain.
                    var keyVaultException = exp.FindFirstExceptionOfType<KeyVaultErrorException>();
                    if (keyVaultException != null)
                    {
                        throw new AzureKeyVaultClientException(keyVaultException);
                    }

                    var msalException = exp.FindFirstExceptionOfType<MsalException>();
                    if (msalException != null)
                    {
                        // Token acquisition failures are reported as unauthorized.
                        throw new AzureKeyVaultClientException(AzureKeyVaultExceptionErrorCode.ClientUnauthorized.ToString(), HttpStatusCode.Unauthorized, msalException.ToString(), msalException);
                    }

                    // A bare throw preserves the stack and passes untranslated exceptions, such as
                    // task cancellation, to the policy unchanged.
                    throw;
                }
            }, new Context(operationName));
        }

        private async Task<T> PerformKeyVaultOperationAsync<T>(Func<Task<T>> keyVaultOperation, string operationName)
        {
            return await Task.Run(() => this.retryPolicy.Execute((ctx) =>
            {
                try
                {
                    return keyVaultOperation().GetAwaiter().GetResult();
                }
                catch (Exception exp)
                {
                    // The translation mirrors the synchronous path so that both paths raise the
                    // same exception types and error codes to callers.
                    var keyVaultException = exp.FindFirstExceptionOfType<KeyVaultErrorException>();
                    if (keyVaultException != null)
                    {
                        throw new AzureKeyVaultClientException(keyVaultException);
                    }

                    var msalException = exp.FindFirstExceptionOfType<MsalException>();
                    if (msalException != null)
                    {
                        // Token acquisition failures are reported as unauthorized.
                        throw new AzureKeyVaultClientException(AzureKeyVaultExceptionErrorCode.ClientUnauthorized.ToString(), HttpStatusCode.Unauthorized, msalException.ToString(), msalException);
                    }

                    throw;
                }
            }, new Context(operationName))).ConfigureAwait(false);
        }
    }
}
