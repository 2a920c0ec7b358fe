// Stand-in for the Microsoft.WindowsAzure.Security.CredentialsManagement secrets client: it answers from the JSON file named by DSMS_SECRETS_FILE (a serialized ManagedSecrets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json;

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.Client
{
    public delegate void ManagedSecretsUpdateHandler(ManagedSecrets previousState, ManagedSecrets currentState);

    public class ManagedStorageSecertVersion { public string Version { get; set; } public string StorageSecret { get; set; } }
    public class ManagedCertificateVersion { public string Version { get; set; } public string Thumbprint { get; set; } }
    public class AdHocSecertVersion { public string Version { get; set; } public string Secret { get; set; } }

    public class ManagedStorageSecret
    {
        public string SourceLocation { get; set; }
        public string AccountName { get; set; }
        public Dictionary<string, ManagedStorageSecertVersion> Versions { get; set; }
    }

    public class ManagedCertificate { public string SourceLocation { get; set; } public Dictionary<string, ManagedCertificateVersion> Versions { get; set; } }
    public class AdHocSecret { public string SourceLocation { get; set; } public Dictionary<string, AdHocSecertVersion> Versions { get; set; } }

    public class ManagedSecrets
    {
        public List<ManagedStorageSecret> ManagedStorageSecrets { get; set; }
        public List<ManagedCertificate> ManagedCertificates { get; set; }
        public List<AdHocSecret> AdHocSecrets { get; set; }
    }

    public class CredentialManagementClient
    {
        public static CredentialManagementClient Instance { get; } = new CredentialManagementClient();
        public event ManagedSecretsUpdateHandler ManagedSecretsUpdateEvent;
        public void ClientInitialize() { }
        public void ClientUninitialize() { }

        /// <summary>Null when no secrets file is given (secrets not installed).</summary>
        public ManagedSecrets GetManagedSecrets()
        {
            var file = Environment.GetEnvironmentVariable("DSMS_SECRETS_FILE");
            return file != null && File.Exists(file) ? JsonConvert.DeserializeObject<ManagedSecrets>(File.ReadAllText(file)) : null;
        }
    }
}

namespace Microsoft.WindowsAzure.Security.CredentialsManagement.StorageHelper
{
    public class DsmsStorageCredentialsWinAzureStorage93
    {
        private string key;
        public string AccountName { get; private set; }

        /// <summary>The storage secret whose source location is the identifier, with its first version's key.</summary>
        public static DsmsStorageCredentialsWinAzureStorage93 GetStorageCredentials(string secretIdentifier)
        {
            var secret = CredentialManagementClient.Instance.GetManagedSecrets()?.ManagedStorageSecrets?
                .FirstOrDefault(s => string.Equals(s.SourceLocation, secretIdentifier, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No storage secret at " + secretIdentifier + ".");
            return new DsmsStorageCredentialsWinAzureStorage93 { AccountName = secret.AccountName, key = secret.Versions.First().Value.StorageSecret };
        }

        public CloudStorageAccount GetCloudStorageAccount(string endpointSuffix, bool useHttps) =>
            new CloudStorageAccount(new StorageCredentials(AccountName, key), AccountName, endpointSuffix, useHttps);
    }
}
