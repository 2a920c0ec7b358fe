using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// How agents reach a process server; NatIpAddress is kept apart from the plain address list.
    /// </summary>
    public class ProcessServerTransportSettings
    {
        public ProcessServerTransportSettings()
        {
            // Starts empty so a server with no addresses serializes as an empty list.
            this.IpAddresses = new List<string>();
        }

        /// <summary>
        /// Process server Id.
        /// </summary>
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Process server friendly name.
        /// </summary>
        public string FriendlyName
        {
            get;
            set;
        }

        /// <summary>
        /// Unified agent version.
        /// </summary>
        public string AgentVersion
        {
            get;
            set;
        }

        /// <summary>
        /// List of IP addresses.
        /// </summary>
        public List<string> IpAddresses
        {
            get;
            set;
        }

        /// <summary>
        /// Process server reachable IP address.
        /// </summary>
        public string NatIpAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Port number.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// log root folder.
        /// </summary>
        public string LogRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Telemetry root folder.
        /// </summary>
        public string TelemetryRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Process server auth details.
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
