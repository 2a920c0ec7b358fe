namespace DsmsHelper
{
  using Microsoft.WindowsAzure.Security.CredentialsManagement.Client;

  /// <summary>
  /// Raised after the managed secrets were renewed, with the secrets before and after.
  /// </summary>
  public delegate void UserManagedSecretUpdateHandler(ManagedSecrets previousState, ManagedSecrets currentState);

  /// <summary>
  /// Gives the secret stored at a secret location.
  /// </summary>
  public interface ISecretProvider
  {
    string GetSecret(string secretIdentifier);
  }
}
