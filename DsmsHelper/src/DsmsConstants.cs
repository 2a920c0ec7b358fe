/*
 * Shared string constants: path markers that classify secret locations, composite-format templates
 * for storage connection strings and endpoints, and fixed prefixes including the public Azure
 * endpoint suffix.
 */
namespace DsmsHelper
{
  /// <summary>
  /// DSMS constants
  /// </summary>
  public class DsmsConstants
  {
    /// <summary>
    /// DsmsSecretProvider.GetSecret looks for these markers as case-insensitive substrings of a
    /// secret location.
    /// </summary>
    public const string StorageAccountIdentifier   = "/storageaccounts/";
    public const string CertificateIdentitifier    = "/certificates/";
    public const string AdhocSecretIdentitifier    = "/adhocsecrets/";
    public const string SasIdentifier              = "/accountsas/adhoc/";

    /// <summary>
    /// The placeholder {0} is the account name and {1} is the key.
    /// </summary>
    public const string StorageAccountKeyFormat    = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";
    public const string EndpointSuffixPattern      = ";EndpointSuffix={0}";
    public const string StorageAccountSASFormat    = "SharedAccessSignature={0}";

    public const string BlobEndPointFormat         = "BlobEndpoint=https://{0}.blob.{1}/;";
    public const string FileEndPointFormat         = "FileEndpoint=https://{0}.file.{1}/;";
    public const string QueueEndPointFormat        = "QueueEndpoint=https://{0}.queue.{1}/;";
    public const string TableEndPointFormat        = "TableEndpoint=https://{0}.table.{1}/;";

    public const string PreEndpointString          = "dsms.dsms.";
    public const string PublicAzureEndpoint        = "core.windows.net";
    public const string DsmsSettingPrefix          = "Security|";
    public const string TestDsmsEndpointPrefix     = "https://dsms-test.example/dsms";
  }
}
