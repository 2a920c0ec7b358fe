namespace RcmContract
{
    /// <summary>
    /// Input used to upgrade mobility agent corresponding to source VM to on-premises to Azure.
    /// </summary>
    public class OnPremToAzureMobilityAgentUpgradeJobInput
    {
        /// <summary>
        /// constructor
        /// </summary>
        public OnPremToAzureMobilityAgentUpgradeJobInput()
        {
        }

        /// <summary>
        /// Update to version
        /// </summary>
        public string UpgradeableVersion { get; set; }

        /// <summary>
        /// Type of the URL/URI being used to download the installer.
        /// Different sources will have different identification / security 
        /// mechanism to conduct the transfer. e.g. Hidden blob share and SAS URI.
        /// </summary>
        public string DownloadLinkType { get; set; }

        /// <summary>
        /// Info needed to access the download URL/URI.
        /// e.g. URI address, SAS token.
        /// </summary>
        public string DownloadLinkDetails { get; set; }
    }
}
