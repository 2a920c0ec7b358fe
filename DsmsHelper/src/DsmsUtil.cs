namespace DsmsHelper
{
  using System;
  using System.Linq;
  using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;

  internal static class DsmsUtil
  {
    /// <summary>
    /// The account name is the path part before the last one, e.g. ".../storageaccounts/myacct/key1" gives "myacct".
    /// A SAS location gives the SAS form with the account's endpoints, any other the account key form.
    /// </summary>
    internal static string GetStorageAccountConnectionString(Uri secretUri, string storageSecret, string endPointSuffix)
    {
      var parts = secretUri.AbsolutePath.Trim('/').Split('/');
      var accountName = parts[parts.Length - 2];
      if (secretUri.OriginalString.IndexOf(DsmsConstants.SasIdentifier, StringComparison.OrdinalIgnoreCase) > -1)
      {
        return string.Format(DsmsConstants.BlobEndPointFormat, accountName, endPointSuffix)
          + string.Format(DsmsConstants.QueueEndPointFormat, accountName, endPointSuffix)
          + string.Format(DsmsConstants.TableEndPointFormat, accountName, endPointSuffix)
          + string.Format(DsmsConstants.StorageAccountSASFormat, storageSecret);
      }

      return string.Format(DsmsConstants.StorageAccountKeyFormat, accountName, storageSecret) + string.Format(DsmsConstants.EndpointSuffixPattern, endPointSuffix);
    }

    /// <summary>
    /// Logs the location and versions of every secret, never the secret values.
    /// </summary>
    internal static void DisplayManagedSecretsMetaData(ManagedSecrets secrets)
    {
      foreach (var s in secrets.ManagedStorageSecrets ?? Enumerable.Empty<ManagedStorageSecret>())
      {
        DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Storage secret at {0}, versions: {1}.", s.SourceLocation, string.Join(",", s.Versions.Keys));
      }

      foreach (var c in secrets.ManagedCertificates ?? Enumerable.Empty<ManagedCertificate>())
      {
        DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Certificate at {0}, versions: {1}.", c.SourceLocation, string.Join(",", c.Versions.Keys));
      }

      foreach (var a in secrets.AdHocSecrets ?? Enumerable.Empty<AdHocSecret>())
      {
        DsmsTracer.Trace.LogInfo(LoggerInterface.CallInfo.Site(), "Adhoc secret at {0}, versions: {1}.", a.SourceLocation, string.Join(",", a.Versions.Keys));
      }
    }
  }
}
