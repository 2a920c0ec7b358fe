/*
 * Command-line input whose constructor hands the shared Logger and ServiceProperties singletons to
 * its base, and which adds one validation rule of its own.
 */
using System;

using RcmReprotectAgent.LoggerInterface;

using RcmReprotectAgent.Service;

using RcmContract;

using RcmAgentCommonLib.Config.CmdLineInputs;

namespace RcmReprotectAgent.Config.CmdLineInputs
{
    public class RegisterInput : RegisterInputBase<LogContext>
    {
        public RegisterInput() : base(Logger.Instance, ServiceProperties.Instance)
        {
        }

        public override string ToString()
        {
            return this.RcmSafeToString();
        }

        protected override void CustomValidate()
        {
            // The RcmServiceUri passes only if it is a well-formed absolute URI; a relative path
            // or a null value is reported as bad input.
            if (!Uri.IsWellFormedUriString(this.RcmServiceUri, UriKind.Absolute))
            {
                ReportBadInput(Logger.Instance, ServiceProperties.Instance, Action, this.RcmServiceUri, "RcmServiceUri", typeof(Uri).ToString());
            }
        }
    }
}
