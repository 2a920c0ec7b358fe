// Stand-in for Microsoft.Azure.KeyVault (+ .Models): a vault client whose vaults live in memory for the life of the
// process, keyed by vault URI. Every call first asks the caller's authentication callback for a token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;

namespace Microsoft.Azure.KeyVault.Models
{
    public class Error { public string Code { get; set; } public string Message { get; set; } public Error InnerError { get; set; } }
    public class KeyVaultError { public Error Error { get; set; } }

    public class KeyVaultErrorException : Exception
    {
        public KeyVaultErrorException(string message) : base(message) { }
        public KeyVaultError Body { get; set; }
        public HttpResponseMessageWrapper Response { get; set; }
    }

    public class SecretBundle
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string ContentType { get; set; }
    }

    public class SecretItem { public SecretIdentifier Identifier { get; set; } }

    public class CertificatePolicy { }
    public class CertificateAttributes { }

    public class CertificateBundle
    {
        public string Id { get; set; }
        public byte[] Cer { get; set; }
        public CertificatePolicy Policy { get; set; }
        public CertificateAttributes Attributes { get; set; }
        public IDictionary<string, string> Tags { get; set; }
    }

    public class CertificateOperation
    {
        public CertificateOperationIdentifier CertificateOperationIdentifier { get; set; }
        public string Status { get; set; }
        public Error Error { get; set; }
    }
}

namespace Microsoft.Azure.KeyVault
{
    /// <summary>"https://vault/kind/name[/...]": the name is the path part after the kind.</summary>
    public class ObjectIdentifier
    {
        protected ObjectIdentifier(string identifier) { Identifier = identifier; Name = new Uri(identifier).Segments.Skip(2).FirstOrDefault()?.Trim('/'); }
        public string Identifier { get; }
        public string Name { get; }
    }

    public class SecretIdentifier : ObjectIdentifier { public SecretIdentifier(string identifier) : base(identifier) { } }
    public class CertificateOperationIdentifier : ObjectIdentifier { public CertificateOperationIdentifier(string identifier) : base(identifier) { } }

    public class KeyVaultClient
    {
        public delegate Task<string> AuthenticationCallback(string authority, string resource, string scope);

        private class Vault
        {
            public readonly SortedDictionary<string, SecretBundle> Secrets = new SortedDictionary<string, SecretBundle>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, CertificateBundle> Certificates = new Dictionary<string, CertificateBundle>(StringComparer.OrdinalIgnoreCase);
        }

        private class SecretPage<T> : List<T>, IPage<T> { public string NextPageLink { get; set; } }

        private static readonly Dictionary<string, Vault> Vaults = new Dictionary<string, Vault>(StringComparer.OrdinalIgnoreCase);
        private const int PageSize = 25;
        private readonly AuthenticationCallback authenticate;

        public KeyVaultClient(AuthenticationCallback authenticationCallback) { authenticate = authenticationCallback; }

        /// <summary>Signs in through the callback (an empty token is refused as 401), then runs the operation on the vault.</summary>
        private async Task<T> Call<T>(string vaultBaseUrl, Func<Vault, string, T> operation)
        {
            var url = vaultBaseUrl.TrimEnd('/');
            // The authority is built from the first label of the vault host and the scope is
            // empty; the real client takes both from the service's authentication challenge.
            var token = await authenticate("https://login.microsoftonline.com/" + new Uri(url).Host.Split('.')[0], "https://vault.azure.net", string.Empty).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token)) throw Fail(HttpStatusCode.Unauthorized, "Unauthorized", "AKV10000: Request is missing a Bearer or PoP token.");
            lock (Vaults)
            {
                // Any URL gets a vault the first time it is used, whereas a real call to an
                // unknown vault host fails.
                if (!Vaults.TryGetValue(url, out var vault)) Vaults[url] = vault = new Vault();
                return operation(vault, url);
            }
        }

        private static KeyVaultErrorException Fail(HttpStatusCode status, string code, string message) => new KeyVaultErrorException($"Operation returned an invalid status code '{status}'")
        {
            Body = new KeyVaultError { Error = new Error { Code = code, Message = message } },
            Response = new HttpResponseMessageWrapper { StatusCode = status, Content = message },
        };

        private static SecretBundle Secret(Vault v, string name) => v.Secrets.TryGetValue(name, out var s) ? s : throw Fail(HttpStatusCode.NotFound, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault.");
        private static CertificateBundle Certificate(Vault v, string name) => v.Certificates.TryGetValue(name, out var c) ? c : throw Fail(HttpStatusCode.NotFound, "CertificateNotFound", $"A certificate with (name/id) {name} was not found in this key vault.");

        /// <summary>
        /// The Id carries no version segment and ContentType stays null; the real service creates a
        /// new version on every set and returns an Id that ends in that version.
        /// </summary>
        public Task<SecretBundle> SetSecretAsync(string vaultBaseUrl, string secretName, string value) =>
            Call(vaultBaseUrl, (v, url) => v.Secrets[secretName] = new SecretBundle { Id = $"{url}/secrets/{secretName}", Value = value });

        public Task<SecretBundle> GetSecretAsync(string vaultBaseUrl, string secretName) => Call(vaultBaseUrl, (v, url) => Secret(v, secretName));

        /// <summary>
        /// The secret is removed outright, while the real client returns a DeletedSecretBundle.
        /// </summary>
        public Task<SecretBundle> DeleteSecretAsync(string vaultBaseUrl, string secretName) => Call(vaultBaseUrl, (v, url) => { var s = Secret(v, secretName); v.Secrets.Remove(secretName); return s; });

        /// <summary>Secrets in name order, a page at a time; NextPageLink is "&lt;vault&gt;/secrets?skip=N" while more remain.</summary>
        public Task<IPage<SecretItem>> GetSecretsAsync(string vaultBaseUrl, int? maxresults = null, CancellationToken cancellationToken = default(CancellationToken)) =>
            Call(vaultBaseUrl, (v, url) => Page(v, url, 0));

        public Task<IPage<SecretItem>> GetSecretsNextAsync(string nextPageLink, CancellationToken cancellationToken = default(CancellationToken))
        {
            var link = new Uri(nextPageLink);
            return Call(link.GetLeftPart(UriPartial.Authority), (v, url) => Page(v, url, int.Parse(link.Query.Split('=')[1])));
        }

        private static IPage<SecretItem> Page(Vault v, string url, int skip)
        {
            var page = new SecretPage<SecretItem>();
            page.AddRange(v.Secrets.Values.Skip(skip).Take(PageSize).Select(s => new SecretItem { Identifier = new SecretIdentifier(s.Id) }));
            if (skip + PageSize < v.Secrets.Count) page.NextPageLink = $"{url}/secrets?skip={skip + PageSize}";
            return page;
        }

        /// <summary>Keeps the PFX as the certificate and, as a vault does, as the secret of the same name.</summary>
        public Task<CertificateBundle> ImportCertificateAsync(string vaultBaseUrl, string certificateName, string base64EncodedCertificate) => Call(vaultBaseUrl, (v, url) =>
        {
            X509Certificate2 cert;
            try { cert = new X509Certificate2(Convert.FromBase64String(base64EncodedCertificate), (string)null, X509KeyStorageFlags.Exportable); }
            catch (Exception e) { throw Fail(HttpStatusCode.BadRequest, "BadParameter", e.Message); }
            v.Secrets[certificateName] = new SecretBundle { Id = $"{url}/secrets/{certificateName}", Value = base64EncodedCertificate, ContentType = "application/x-pkcs12" };
            return v.Certificates[certificateName] = new CertificateBundle { Id = $"{url}/certificates/{certificateName}", Cer = cert.RawData, Policy = new CertificatePolicy() };
        });

        public Task<CertificateBundle> GetCertificateAsync(string vaultBaseUrl, string certificateName) => Call(vaultBaseUrl, (v, url) => Certificate(v, certificateName));

        public Task<CertificateBundle> DeleteCertificateAsync(string vaultBaseUrl, string certificateName) => Call(vaultBaseUrl, (v, url) =>
        {
            var c = Certificate(v, certificateName);
            v.Certificates.Remove(certificateName);
            v.Secrets.Remove(certificateName);
            return c;
        });

        /// <summary>Records the certificate with its policy, attributes and tags (no key material is made); the operation completes at once.</summary>
        public Task<CertificateOperation> CreateCertificateAsync(string vaultBaseUrl, string certificateName, CertificatePolicy certificatePolicy = null, CertificateAttributes certificateAttributes = null, IDictionary<string, string> tags = null) =>
            Call(vaultBaseUrl, (v, url) =>
            {
                // No Cer is set and no secret of the same name is stored, unlike a real vault,
                // whose created certificate gets a matching secret and key.
                v.Certificates[certificateName] = new CertificateBundle { Id = $"{url}/certificates/{certificateName}", Policy = certificatePolicy, Attributes = certificateAttributes, Tags = tags };
                return Operation(url, certificateName);
            });

        public Task<CertificateOperation> GetCertificateOperationAsync(string vaultBaseUrl, string certificateName) =>
            Call(vaultBaseUrl, (v, url) => { Certificate(v, certificateName); return Operation(url, certificateName); });

        private static CertificateOperation Operation(string url, string name) =>
            new CertificateOperation { CertificateOperationIdentifier = new CertificateOperationIdentifier($"{url}/certificates/{name}/pending"), Status = "completed" };

        public Task<CertificatePolicy> GetCertificatePolicyAsync(string vaultBaseUrl, string certificateName) => Call(vaultBaseUrl, (v, url) => Certificate(v, certificateName).Policy);
    }
}
