/*
 * A single process-wide provider turns secret location URIs into secret values, using the managed
 * secrets reported by CredentialManagementClient. Its constructor uninitializes the client,
 * subscribes to the client's update event and then initializes it. The ManagedSecrets snapshot is
 * cached lazily under a lock and re-read when that event fires, and the event is then forwarded to
 * UserManagedSecretUpdateEvent subscribers. Each lookup scans one cached collection for an entry
 * whose location matches by host and path, takes the value of the first item in that entry's
 * Versions, and throws ArgumentException when nothing is found. GetSecret dispatches on path
 * markers, and for storage and SAS locations it returns the URI text instead of a resolved secret.
 */
namespace DsmsHelper
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;
  using Microsoft.WindowsAzure.Security.CredentialsManagement.StorageHelper;
  using Microsoft.WindowsAzure.Storage;

  /// <summary>
  /// Secret provider to provide general cscfg secret
  /// </summary>
  public class DsmsSecretProvider : ISecretProvider
  {
    /// <summary>
    /// Unversioned managed secrets
    /// </summary>
    private ManagedSecrets cachedManagedSecrets;

    /// <summary>
    /// lock client initialization 
    /// </summary>
    private readonly Object clientInitializationLock = new Object();

    /// <summary>
    /// Occurs when there is a dsms secret update.
    /// </summary>
    public event UserManagedSecretUpdateHandler UserManagedSecretUpdateEvent;

    /// <summary>
    /// Initializes a new instance of DsmsSecretProvider class
    /// </summary>
    private DsmsSecretProvider()
    {
      // Runs once, while the singleton is created, so the client is reset and subscribed before
      // any caller reads secrets.
      this.InitializeCredentialManagementClient();
    }
    /// <summary>
    /// A static initializer runs on the type's first use. An exception thrown by the constructor
    /// surfaces to callers as TypeInitializationException.
    /// </summary>
    private static DsmsSecretProvider instance = new DsmsSecretProvider();

    /// <summary>
    /// Gets the instance of secret provider
    /// </summary>
    public static DsmsSecretProvider Instance
    {
      get
      {
        return instance;
      }
    }

    /// <summary>
    /// Gets secret from secret uri
    /// </summary>
    /// <param name="secretIdentifier">secret identifier</param>
    /// <returns>secret</returns>
    public string GetSecret(string secretIdentifier)
    {
      // Before any marker is checked, a null input throws ArgumentNullException and a relative or
      // malformed string throws UriFormatException.
      var secretIdentifierUri = new Uri(secretIdentifier);

      // The markers are tested in a fixed order: certificate, storage account, adhoc, then SAS.
      // The first substring hit wins, so a location containing several markers is classed by the
      // earliest test.
      if (secretIdentifierUri.OriginalString.IndexOf(DsmsConstants.CertificateIdentitifier, StringComparison.OrdinalIgnoreCase) > -1)
      {
        return this.GetCertificateSecret(secretIdentifierUri);
      }

      if (secretIdentifierUri.OriginalString.IndexOf(DsmsConstants.StorageAccountIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
      {
        // Storage locations are not resolved here. Uri.ToString gives a canonical form that can
        // differ from the input, for example with a lowercased host.
        return secretIdentifierUri.ToString();
      }

      if (secretIdentifierUri.OriginalString.IndexOf(DsmsConstants.AdhocSecretIdentitifier, StringComparison.OrdinalIgnoreCase) > -1)
      {
        return this.GetAdhocSecret(secretIdentifierUri);
      }

      // "/accountsas/adhoc/" does not contain "/adhocsecrets/", so SAS locations are not caught by
      // the adhoc test above.
      if (secretIdentifierUri.OriginalString.IndexOf(DsmsConstants.SasIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
      {
        return secretIdentifierUri.ToString();
      }

      // Reached only when no marker matches; the offending location is logged before the throw.
      ArgumentException ex = new ArgumentException("Secret type can not be parsed from secret location: " + secretIdentifierUri.OriginalString + ".");
      DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
      throw ex;
    }

    /// <summary>
    /// Gets the Cloud Storage Account instance for given storage secret identifier
    /// </summary>        
    /// <param name="secretIdentifier">Storage account secret identifier</param>    
    /// <param name="endPointSuffix">Storage endpoint suffix</param>
    /// <returns>Cloud storage account object</returns>
    public CloudStorageAccount GetStorageAccount(string secretIdentifier, string endPointSuffix)
    {
      try
      {
        // Credentials are resolved from the identifier string by the storage helper, not from
        // cachedManagedSecrets.
        var storageCredentials = DsmsStorageCredentialsWinAzureStorage93.GetStorageCredentials(secretIdentifier);
        DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Found storage account with name {0} for location {1}. Returning storage account object with suffix {2}.",
          storageCredentials.AccountName,
          secretIdentifier,
          endPointSuffix);

        return storageCredentials.GetCloudStorageAccount(endPointSuffix, true);
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogError(LoggerInterface.CallInfo.Site(), "Exception occurred while fetching the storage account object for the URI " + string.Format("{0}. Exception Details: {1}", secretIdentifier, ex));
        // A bare throw rethrows the original exception with its stack after the identifier has
        // been logged.
        throw;
      }
    }

    /// <summary>
    /// gets the dictionary of resource id and Uri for storage secrets in the security configuration
    /// </summary>
    /// <param name="inputString">input for the startswith linq query</param>
    /// <returns>dictionary of resource id and uri for the stroage secrets</returns>
    public Dictionary<string, Uri> GetStorageSecrets(string inputString)
    {
      Dictionary<string, Uri> storageSecrets = new Dictionary<string, Uri>();
      try
      {
        DsmsTracer.Trace.Assert(LoggerInterface.CallInfo.Site(), GetManagedSecrets().ManagedStorageSecrets != null, @"Secret objects of type storage account specified in security configurationare not present.");
        // string.Contains is an ordinal, case-sensitive match, so an empty inputString selects
        // every storage entry and a null one throws ArgumentNullException.
        foreach (var storageSecret in GetManagedSecrets().ManagedStorageSecrets.Where(x => x.SourceLocation.Contains(inputString)))
        {
          List<string> components = storageSecret.SourceLocation.Split('/').ToList();
          var resourceID = components[components.Count - 2];
          DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Found storage secret URI with resource id {0} and location {1}", resourceID, storageSecret.SourceLocation);
          // Dictionary.Add throws ArgumentException when two entries yield the same resource id.
          // The catch below logs that exception and rethrows it.
          storageSecrets.Add(resourceID, new Uri(storageSecret.SourceLocation));
        }
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex, ex.Message);
        throw;
      }

      // An empty result is treated as an error, so callers never receive an empty dictionary.
      if (storageSecrets.Count == 0)
      {
        ArgumentNullException ex = new ArgumentNullException("storage accounts information is not present in security configuration.");
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
        throw ex;
      }

      return storageSecrets;
    }

    /// <summary>
    /// Gets the storage account secret
    /// </summary>
    /// <param name="secretUri">secret uri</param>    
    /// <param name="endPointSuffix">storage endpoint suffix</param>
    /// <returns>storage Account secret</returns>
    public string GetStorageAccountSecret(Uri secretUri, string endPointSuffix)
    {
      // An empty string marks "not found" and is checked after the loop.
      string storageAccountSecret = string.Empty;
      try
      {
        if (GetManagedSecrets().ManagedStorageSecrets == null)
        {
          throw new Exception("Secret objects of type storage account specified incscfg are not present.");
        }

        // The loop does not break, so when several entries match, the last match's value wins.
        // Versions.First() throws InvalidOperationException for an entry with no versions.
        foreach (var secretVal in this.GetManagedSecrets().ManagedStorageSecrets)
        {
          if (DoesSecretUriMatchSourceLocation(secretUri, secretVal.SourceLocation))
          {
            ManagedStorageSecertVersion secertVersion = secretVal.Versions.First().Value;
            DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Storage secret with version:{0} found at {1}", secertVersion.Version, secretVal.SourceLocation);
            // The connection string is built from the requested URI, the stored key and the
            // caller's suffix.
            storageAccountSecret = DsmsUtil.GetStorageAccountConnectionString(secretUri, secertVersion.StorageSecret, endPointSuffix);
          }
        }
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex, "Secret object of type storage account not found at {0}", secretUri.OriginalString);
        throw;
      }

      // This also fires when the loop matched an entry but the built string came back empty.
      if (string.IsNullOrEmpty(storageAccountSecret))
      {
        ArgumentException ex = new ArgumentException("storage account object data is not available in: " + secretUri.AbsoluteUri + ".");
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
        throw ex;
      }

      return storageAccountSecret;
    }

    /// <summary>
    /// Gets managed secrets
    /// </summary>
    /// <param name="renewSecrets">If true, renew ccv3 secrets.</param>
    /// <returns>ManagedSecrets</returns>
    private ManagedSecrets GetManagedSecrets(bool renewSecrets = false)
    {
      // The null check sits outside the lock and is not repeated inside it. Two threads racing on
      // an empty cache therefore each read from the client in turn, and the later assignment wins.
      // renewSecrets forces a re-read even when a snapshot exists.
      if (this.cachedManagedSecrets == null || renewSecrets)
      {
        lock (this.clientInitializationLock)
        {
          DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Reading managed secrets from CredentialManagementClient.");
          ManagedSecrets managedSec = CredentialManagementClient.Instance.GetManagedSecrets();
          // Throwing before the assignment leaves any previous snapshot in place, so a failed
          // renewal keeps serving the older secrets.
          if (managedSec == null)
          {
            Exception ex = new Exception(string.Format("Dsms managed secrets are not installed. Is renewal: {0}.", renewSecrets));
            DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
            throw ex;
          }

          // The whole snapshot reference is replaced. Callers already iterating the old object
          // keep using it.
          this.cachedManagedSecrets = managedSec;
          DsmsUtil.DisplayManagedSecretsMetaData(this.cachedManagedSecrets);
        }
      }

      return this.cachedManagedSecrets;
    }

    /// <summary>
    /// Initializes DSMS credential management client
    /// </summary>
    private void InitializeCredentialManagementClient()
    {
      // The order is uninitialize, subscribe, then initialize, so the handler is attached before
      // the client is initialized again.
      DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Uninitializing Credential ManagementClient.");
      CredentialManagementClient.Instance.ClientUninitialize();

      DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Initializing Credential ManagementClient.");
      // Register for managed secrets update event.
      CredentialManagementClient.Instance.ManagedSecretsUpdateEvent += (ManagedSecrets prevState, ManagedSecrets currentState) =>
      {
        DsmsTracer.Trace.SetLogContext(DsmsTracer.SerializedLogContext);              
        
        // Exceptions are logged, not rethrown, so a failed refresh does not propagate into the
        // client's event raise. User subscribers are skipped when the refresh fails because they
        // are called after it.
        try
        {
          DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Updating local cache in ManagedSecretsUpdateEvent.");
          this.GetManagedSecrets(true);

          // Subscribers receive the client's previous and current states, after the local cache
          // already holds the new snapshot.
          if (this.UserManagedSecretUpdateEvent != null)
          {
            this.UserManagedSecretUpdateEvent(prevState, currentState);
          }
        }
        catch (Exception e)
        {
          DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), e, "Can not refresh dsms secrets. Exception: {0}.", e.Message);
        }
      };

      CredentialManagementClient.Instance.ClientInitialize();
    }

    /// <summary>
    /// Gets the certificate secret.
    /// </summary>
    /// <param name="secretUri">Location of SecretProvider for secret</param>
    /// <returns>Certificate thumbprint</returns>
    private string GetCertificateSecret(Uri secretUri)
    {
      string certSecretValue = string.Empty;
      try
      {
        if (this.GetManagedSecrets().ManagedCertificates == null)
        {
          // A null certificate collection is raised inside the try so it is logged together with
          // the requested location.
          throw new Exception("Secret objects of type certificate specified incscfg are not present.");
        }

        foreach (var secretVal in this.GetManagedSecrets().ManagedCertificates)
        {
          if (DoesSecretUriMatchSourceLocation(secretUri, secretVal.SourceLocation))
          {
            ManagedCertificateVersion certVersion = secretVal.Versions.First().Value;
            DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Certificate with thumbprint:{0} and version:{1} found at {2}", certVersion.Thumbprint, certVersion.Version, secretVal.SourceLocation);
            // Only the thumbprint is returned; as in the other lookups, the last matching entry
            // wins.
            certSecretValue = certVersion.Thumbprint;
          }
        }
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex, "Secret object of type certificate not found at {0}",  secretUri.OriginalString);
        throw;
      }

      // An empty string here means that no entry matched or that the matched thumbprint was empty.
      if (string.IsNullOrEmpty(certSecretValue))
      {
        ArgumentException ex = new ArgumentException("Certificate data is not available in: " + secretUri.AbsoluteUri + ".");
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
        throw ex;
      }
      
      return certSecretValue;
    }

    /// <summary>
    /// Gets the adhoc secret.
    /// </summary>
    /// <param name="secretUri">Location of SecretProvider for secret</param>
    /// <returns>Adhoc secret that is stored in ccv3 platform</returns>
    private string GetAdhocSecret(Uri secretUri)
    {
      string secretValue = string.Empty;
      try
      {
        if (this.GetManagedSecrets().AdHocSecrets == null)
        {
          throw new Exception("Secret objects of type adhoc specified in cscfg are not present.");
        }

        foreach (var secretVal in this.GetManagedSecrets().AdHocSecrets)
        {
          if (DoesSecretUriMatchSourceLocation(secretUri, secretVal.SourceLocation))
          {
            AdHocSecertVersion adsecretVer = secretVal.Versions.First().Value;
            DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Adhoc secret with version:{0} found at {1}", adsecretVer.Version, secretVal.SourceLocation);
            // The secret value itself is not logged, only its version and location.
            secretValue = adsecretVer.Secret;
          }
        }
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex, "secret object of type adhoc secret not found at {0}.", secretUri.OriginalString);
        throw;
      }

      if (string.IsNullOrEmpty(secretValue))
      {
        ArgumentException ex = new ArgumentException("adhoc secret object data is not available in: " + secretUri.AbsoluteUri);
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex);
        throw ex;
      }
      
      return secretValue;
    }

    /// <summary>
    /// Gets the storage SAS secret.
    /// </summary>
    /// <param name="secretUri">Location of SecretProvider for secret</param>
    /// <returns>SAS secret that is stored in ccv3 platform</returns>
    private string GetStorageSasSecret(Uri secretUri)
    {
      // Unlike the other lookups, this one returns an empty string when nothing matches instead of
      // throwing.
      string secretValue = string.Empty;
      try
      {
        if (this.GetManagedSecrets().ManagedStorageSecrets == null)
        {
          throw new Exception("Secret objects of type storage account specified incscfg are not present.");
        }

        foreach (var secretVal in this.GetManagedSecrets().ManagedStorageSecrets)
        {
          if (DoesSecretUriMatchSourceLocation(secretUri, secretVal.SourceLocation))
          {
            ManagedStorageSecertVersion storageSecertVersion = secretVal.Versions.First().Value;
            DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Storage secret with version:{0} found at {1}", storageSecertVersion.Version, secretVal.SourceLocation);
            // The result joins the account name and key with '|', for example "acct1|" followed by
            // the key.
            secretValue = secretVal.AccountName + "|" + storageSecertVersion.StorageSecret;
          }
        }
      }
      catch (Exception ex)
      {
        DsmsTracer.Trace.LogException(LoggerInterface.CallInfo.Site(), ex, "Secret object of type storage SAS not found at {0}", secretUri.OriginalString);
        throw;
      }

      return secretValue;
    }

    /// <summary>
    /// Determine if secret uri match source location
    /// </summary>
    /// <param name="secretUri">Secret uri</param>
    /// <param name="sourceLocation">Source location</param>
    /// <returns>Whether secret uri matches source location</returns>
    private bool DoesSecretUriMatchSourceLocation(Uri secretUri, string sourceLocation)
    {
      // Entries without a location never match and are skipped by every scan.
      if (string.IsNullOrEmpty(sourceLocation))
      {
        return false;
      }

      // A malformed location throws here. That exception escapes to the calling lookup's catch,
      // which logs it as not found, rethrows it and ends the scan.
      Uri sourceUri = new Uri(sourceLocation);
      return secretUri.AbsolutePath.Equals(sourceUri.AbsolutePath, StringComparison.OrdinalIgnoreCase) && secretUri.Authority.Equals(sourceUri.Authority, StringComparison.OrdinalIgnoreCase);
    }
  }
}
