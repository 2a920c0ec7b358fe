/*
 * Input and output contracts for mobility service jobs: configuring the agent, fetching a
 * machine's distribution details, installing the agent and downloading software. The configure,
 * fetch and install inputs each derive from an abstract base that holds the target's FQDN, IP
 * addresses, operating system type and BIOS id. Concrete subclasses add the locators and accounts
 * for one kind of target. A physical server is reached by run-as account, and a VMware VM by
 * vCenter server, port and accounts plus instance UUID. An Azure Stack Hub VM is reached by ARM id
 * and extension. Configure has physical server and VMware variants here, fetch and install also
 * have Azure Stack Hub ones, and every concrete class formats itself through
 * RcmDataContractUtils.RcmSafeToString.
 */
using System.Collections.Generic;

namespace RcmContract
{
    #region Input Contracts

    /// <summary>
    /// Abstract, so only a concrete subclass such as the physical server or VMware input can be
    /// created.
    /// </summary>
    public abstract class ConfigureMobilityServiceJobInputBase
    {
        public ConfigureMobilityServiceJobInputBase()
        {
            // IpAddresses starts empty; the string members stay null until set.
            IpAddresses = new List<string>();
        }

        /// <summary>
        /// Redeclaring ToString as abstract forces each concrete subclass to supply its own instead
        /// of inheriting Object's.
        /// </summary>
        public abstract override string ToString();

        public string FullyQualifiedDomainName { get; set; }

        public List<string> IpAddresses { get; set; }

        public string OperatingSystemType { get; set; }

        public string BiosUniqueId { get; set; }

        public string MobilityAgentConfigurationFilePath { get; set; }

        public string DistroName { get; set; }

        /// <summary>
        /// The configure inputs carry this install location, whereas the install inputs use
        /// AgentInstallationPath.
        /// </summary>
        public string MobilityAgentInstallLocation { get; set; }
    }

    public class ConfigureMobilityServiceOnPhysicalServerJobInput : ConfigureMobilityServiceJobInputBase
    {
        public ConfigureMobilityServiceOnPhysicalServerJobInput() { }

        public string RunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class ConfigureMobilityServiceOnVMwareVmJobInput : ConfigureMobilityServiceJobInputBase
    {
        public ConfigureMobilityServiceOnVMwareVmJobInput() { }

        public string VcenterServerName { get; set; }

        /// <summary>
        /// A uint, so a negative port cannot be expressed, and an unset port reads as 0.
        /// </summary>
        public uint VcenterServerPort { get; set; }

        public string VcenterRunAsAccountId { get; set; }

        public string VmInstanceUuid { get; set; }

        public string VmDisplayName { get; set; }

        public string VmRunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class DownloadSoftwareJobInput
    {
        public DownloadSoftwareJobInput()
        {
            // Starts empty; keys are unique, so calling Add a second time with the same key throws
            // ArgumentException.
            DownloadDetails = new Dictionary<string, string>();
        }

        public string DownloadLinkType { get; set; }

        // Each component will define the input details as part of it's contract.
        // For ex, for push install software, the detail will be a fileName mapping
        // to a download URI.  
        public Dictionary<string, string> DownloadDetails { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Like the configure base, this is abstract and forces each subclass to override ToString;
    /// unlike the configure and install bases it has no DistroName member, which
    /// FetchDistroDetailsJobOutput carries instead.
    /// </summary>
    public abstract class FetchDistroDetailsJobInputBase
    {
        public FetchDistroDetailsJobInputBase()
        {
            IpAddresses = new List<string>();
        }

        public abstract override string ToString();

        public string FullyQualifiedDomainName { get; set; }

        public List<string> IpAddresses { get; set; }

        public string OperatingSystemType { get; set; }

        public string BiosUniqueId { get; set; }
    }

    public class FetchDistroDetailsOfAzureStackHubVmJobInput : FetchDistroDetailsJobInputBase
    {
        public FetchDistroDetailsOfAzureStackHubVmJobInput() { }

        /// <summary>
        /// Azure Stack Hub targets are identified by this ARM id rather than by vCenter details or
        /// a run-as account.
        /// </summary>
        public string VmArmId { get; set; }

        public string VmDisplayName { get; set; }

        /// <summary>
        /// In case of ASH VM, contains fields like ClientID, Client Secret, Tenant ID
        /// for fetching distro on linux and password on windows
        /// </summary>
        public VmExtensionId Extension { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class FetchDistroDetailsOfPhysicalServerJobInput : FetchDistroDetailsJobInputBase
    {
        public FetchDistroDetailsOfPhysicalServerJobInput() { }

        public string RunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class FetchDistroDetailsOfVMwareVmJobInput : FetchDistroDetailsJobInputBase
    {
        public FetchDistroDetailsOfVMwareVmJobInput() { }

        public string VcenterServerName { get; set; }

        /// <summary>
        /// A uint as in the configure input, so an unset port reads as 0.
        /// </summary>
        public uint VcenterServerPort { get; set; }

        public string VcenterRunAsAccountId { get; set; }

        public string VmInstanceUuid { get; set; }

        public string VmDisplayName { get; set; }

        public string VmRunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    /// <summary>
    /// Abstract base for install inputs; besides the machine identity it carries the installation
    /// path, proxy details, client authentication type, configuration file path and distro name.
    /// </summary>
    public abstract class InstallMobilityServiceJobInputBase
    {
        public InstallMobilityServiceJobInputBase()
        {
            IpAddresses = new List<string>();
        }

        public abstract override string ToString();

        public string FullyQualifiedDomainName { get; set; }

        public List<string> IpAddresses { get; set; }

        public string OperatingSystemType { get; set; }

        public string BiosUniqueId { get; set; }

        public string AgentInstallationPath { get; set; }

        /// <summary>
        /// The constructor does not create this object, so it is null until assigned, unlike
        /// IpAddresses.
        /// </summary>
        public RcmProxyDetails RcmProxyDetails { get; set; }

        /// <summary>
        /// CredentialLess or CertificateBased used in Vmware scenario
        /// for array based flow.
        /// </summary>
        public string ClientAuthenticationType { get; set; }

        public string MobilityAgentConfigurationFilePath { get; set; }

        public string DistroName { get; set; }
    }

    public class InstallMobilityServiceOnAzureStackHubVMJobInput : InstallMobilityServiceJobInputBase
    {
        public InstallMobilityServiceOnAzureStackHubVMJobInput() { }

        public string VmArmId { get; set; }

        public string VmDisplayName { get; set; }

        /// <summary>
        /// In case of ASH VM, contains fields like ClientID, Client Secret, Tenant ID
        /// for accessing VM and install MA.
        /// </summary>
        public VmExtensionId Extension { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class InstallMobilityServiceOnPhysicalServerJobInput : InstallMobilityServiceJobInputBase
    {
        public InstallMobilityServiceOnPhysicalServerJobInput() { }

        public string RunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class InstallMobilityServiceOnVMwareVmJobInput : InstallMobilityServiceJobInputBase
    {
        public InstallMobilityServiceOnVMwareVmJobInput() { }

        public string VcenterServerName { get; set; }

        /// <summary>
        /// A uint, so an unset port reads as 0 and a negative one cannot be expressed.
        /// </summary>
        public uint VcenterServerPort { get; set; }

        public string VcenterRunAsAccountId { get; set; }

        public string VmInstanceUuid { get; set; }

        public string VmDisplayName { get; set; }

        public string VmRunAsAccountId { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    #endregion

    #region Output Contracts

    public class DownloadSoftwareJobOutput
    {
        public DownloadSoftwareJobOutput()
        {
            // Starts empty, so a job output with nothing downloaded carries an empty dictionary
            // rather than null.
            DownloadedSoftwareDetails = new Dictionary<string, SoftwareDownloadFromApplianceDetails>();
        }

        public Dictionary<string, SoftwareDownloadFromApplianceDetails> DownloadedSoftwareDetails { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class FetchDistroDetailsJobOutput
    {
        public FetchDistroDetailsJobOutput() { }

        /// <summary>
        /// The single value a fetch distro job returns; the configure and install inputs each have
        /// a DistroName string of the same type.
        /// </summary>
        public string DistroName { get; set; }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    #endregion
}
