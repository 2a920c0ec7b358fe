/*
 * Property keys; LocalPreferencesFilePath is 0 and ServiceInstallPath implicitly 1.
 */
namespace RcmReplicationAgent.Service
{
    public enum DataProtectionSyncRcmProperties
    {
        LocalPreferencesFilePath = 0,
        ServiceInstallPath
    }
}
