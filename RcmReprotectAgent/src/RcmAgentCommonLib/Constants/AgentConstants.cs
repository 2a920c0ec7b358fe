namespace RcmAgentCommonLib.Constants
{
    /// <summary>
    /// Constants common to the agents; the drain job's constants import it.
    /// </summary>
    public static class AgentConstants
    {
    }
}
