namespace RcmAgentCommonLib.Logger.Diagnostics
{
    using RcmAgentCommonLib.Config;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Service;

    /// <summary>
    /// Points the logger at the configured log folder; from the command line, warnings and errors
    /// are shown on stderr too.
    /// </summary>
    public static class RcmAgentDiagnostics
    {
        public static void Initialize<TLogContext>(
            IServiceProperties serviceProperties,
            ILoggerTunables loggerTunables,
            IConfigurator configurator,
            RcmAgentCommonLogger<TLogContext> logger,
            bool isCommandLine)
            where TLogContext : RcmAgentCommonLogContext, new()
        {
            logger.LogFolder = configurator.GetLogFolderPath();
            logger.EchoToConsole = isCommandLine;
        }
    }
}
