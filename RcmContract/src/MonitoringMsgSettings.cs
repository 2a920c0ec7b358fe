namespace RcmContract
{
    /// <summary>
    /// Event hub SAS URIs for alert publishing; the URIs are secrets and are kept out of text
    /// output.
    /// </summary>
    public class MonitoringMsgSettings
    {
        /// <summary>
        /// Event hub uri used for publishing critical alert messages.
        /// </summary>
        public string CriticalEventHubUri
        {
            get;
            set;
        }

        /// <summary>
        /// Event Hub uri used for publishing information messages.
        /// </summary>
        public string InformationEventHubUri
        {
            get;
            set;
        }

        /// <summary>
        /// Time at which the Sas Uris for the event hub are set to expired.
        /// This property is utilized for renewing the Sas Uri to be used for publishing alert messages.
        /// </summary>
        public long SasUriRenewalTimeUtc
        {
            get;
            set;
        }

        public override string ToString()
        {
            // The changes are made on a copy, so this object's URIs stay as they are.
            return RcmDataContractUtils.RcmSafeToString(
                this,
                objectCopy =>
                {
                    // Removing following secrets from the string.
                    objectCopy.CriticalEventHubUri = "<Removed>";
                    objectCopy.InformationEventHubUri = "<Removed>";
                    return objectCopy;
                });
        }

        /// <summary>
        /// Equals operator.
        /// </summary>
        /// <param name="obj">Object to compare against.</param>
        /// <returns>True or false.</returns>
        public override bool Equals(object obj)
        {
            MonitoringMsgSettings other = obj as MonitoringMsgSettings;
            if (other == null)
            {
                return false;
            }

            // Compares all three fields, so a renewed expiry alone makes the settings unequal.
            return other.CriticalEventHubUri == this.CriticalEventHubUri &&
                other.InformationEventHubUri == this.InformationEventHubUri &&
                other.SasUriRenewalTimeUtc == this.SasUriRenewalTimeUtc;
        }

        /// <summary>
        /// GetHashCode.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // Joins the same three fields that Equals compares, so equal objects hash equally; a
            // null URI joins as empty.
            return string.Join("_", this.CriticalEventHubUri, this.InformationEventHubUri, this.SasUriRenewalTimeUtc).GetHashCode();            
        }
    }
}
