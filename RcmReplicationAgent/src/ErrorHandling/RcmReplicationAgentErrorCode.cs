/*
 * Replication agent error codes, each pinned to an explicit number near 5500.
 */
namespace RcmReplicationAgent.ErrorHandling
{
    public enum RcmReplicationAgentErrorCode
    {
        UnhandledException = 5500,
        MarsAgentConfigurationValidationFailed  = 5503,
        DifferentialFileNameParsingFailed = 5504,
    }
}
