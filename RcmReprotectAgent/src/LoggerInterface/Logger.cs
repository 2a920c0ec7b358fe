namespace RcmReprotectAgent.LoggerInterface
{
    using RcmAgentCommonLib.LoggerInterface;
    using RcmReprotectAgent.Service;

    /// <summary>
    /// The agent's logger; its log file is RcmReprotectAgent.log in the log folder.
    /// </summary>
    public sealed class Logger : RcmAgentCommonLogger<LogContext>
    {
        public static readonly Logger Instance = new Logger();

        private Logger()
            : base(ServiceProperties.Instance.ServiceName, ServiceProperties.Instance.DefaultLogFolder, ServiceProperties.Instance.ServiceName + ".log")
        {
        }
    }
}
