namespace RcmAgentCommonLib.Config.CmdLineInputs
{
    using System;
    using global::LoggerInterface;
    using RcmAgentCommonLib.ErrorHandling;
    using RcmAgentCommonLib.Service;

    /// <summary>
    /// Input of a command-line action: its public string properties are the arguments
    /// (/Name:value); a property marked <see cref="OptionalAttribute"/> may be left out.
    /// </summary>
    public class InputBase
    {
        [Optional]
        public string ClientRequestId { get; set; } = Guid.NewGuid().ToString();

        [Optional]
        public string ActivityId { get; set; } = Guid.NewGuid().ToString();

        public string Action { get; internal set; }

        public void Validate()
        {
            this.CustomValidate();
        }

        protected static void ReportBadInput(ILogger logger, IServiceProperties serviceProperties, string action, string value, string name, string type)
        {
            logger.LogError(CallInfo.Site(), "Invalid value '{0}' of '{1}' for {2} {3}: {4} expected.", value, name, serviceProperties.ServiceExecutableName, action, type);
            throw RcmAgentException.InvalidCommandLineInput(action, value, name, type);
        }

        protected virtual void CustomValidate()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionalAttribute : Attribute
    {
    }

    public class ConfigureInputBase : InputBase
    {
        public string ApplianceConfigLocation { get; set; }

        [Optional]
        public string LogFolderRoot { get; set; }
    }

    public class RegisterInputBase<TLogContext> : InputBase
    {
        protected RegisterInputBase(ILogger logger, IServiceProperties serviceProperties)
        {
        }

        public string RcmServiceUri { get; set; }
    }

    public class UpdateWebProxyInput : InputBase
    {
        /// <summary>
        /// The proxy's address; empty removes the proxy.
        /// </summary>
        [Optional]
        public string ProxyAddress { get; set; }
    }
}
