using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Registration input for a process server, including its folders, addresses, port and
    /// certificate details.
    /// </summary>
    public class RegisterProcessServerInput : RegisterAgentInputBase
    {
        public RegisterProcessServerInput()
        {
            // Starts empty; NatIpAddress is kept separate and is not added to this list.
            this.IpAddresses = new List<string>();
        }

        /// <summary>
        /// Gets or sets process server log root folder.
        /// </summary>
        public string LogRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets telemetry root folder.
        /// </summary>
        public string TelemetryRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets list of ip addressess used to commuicate with process server.
        /// </summary>
        public List<string> IpAddresses
        {
            get;
            set;
        }

        /// <summary>
        /// NatIpAddress. If available replaces one of the Ip addresses in registration input with this nat ip address
        /// </summary>
        public string NatIpAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets port used by process server agent to communicate with master target server agent.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the server auth details.
        /// </summary>
        public ProcessServerAuthDetails ProcessServerAuthDetails
        {
            get;
            set;
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
