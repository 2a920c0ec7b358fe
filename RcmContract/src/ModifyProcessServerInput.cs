using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Modify input for a process server; the port and addresses are reported back to the service.
    /// </summary>
    public class ModifyProcessServerInput : ModifyAgentInputBase
    {
        public ModifyProcessServerInput()
        {
            // Starts empty so a server that reports no addresses sends an empty list, not null.
            this.IpAddresses = new List<string>();
        }

        /// <summary>
        /// Gets or sets the list of ip addresses configured on this process server.
        /// </summary>
        public List<string> IpAddresses
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets port used by process server agent to communicate with CX agent Port.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// NatIpAddress. If available replaces on of the Ip addresses in global settings with this nat ip address.
        /// </summary>
        public string NatIpAddress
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

        /// <summary>
        /// The auth details hold only certificate thumbprints and names, which are printed as they
        /// are.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
