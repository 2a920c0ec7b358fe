using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace RcmContract
{
    /// <summary>
    /// OnPremToAzureSourceAgentReplicationSettings
    /// </summary>
    public class OnPremToAzureSourceAgentReplicationSettings:ReplicationSettingsBase
    {
        /// <summary>
        /// RCM Contract version 
        /// </summary>
        public const string Version = "1.0";

        /// <summary>
        /// OnPremToAzureSourceAgentReplicationSettings
        /// </summary>
        public OnPremToAzureSourceAgentReplicationSettings() : base()
        {
        }

        /// <summary>
        /// Serialize replication settings for monitoring message
        /// </summary>
        /// <returns>Returns serialized string without any secrets</returns>
        public override string ToString()
        {
            // The callback receives a copy; each member below is replaced by a secret-free version
            // of this object's value, so this instance stays unchanged.
            return RcmDataContractUtils.RcmSafeToString<OnPremToAzureSourceAgentReplicationSettings>(this, objectCopy =>
            {
                // Every nested member that can hold secrets must be scrubbed here, otherwise it is
                // logged as is.
                objectCopy.VmMonitoringMsgSettings = RcmDataContractUtils<MonitoringMsgSettings>.ObjectWithSecretsRemoved(this.VmMonitoringMsgSettings);
                objectCopy.RcmReplicationPairActions = RcmDataContractUtils<RcmReplicationPairAction>.ObjectWithSecretsRemoved(this.RcmReplicationPairActions);
                objectCopy.RcmProtectionPairActions = RcmDataContractUtils<RcmProtectionPairAction>.ObjectWithSecretsRemoved(this.RcmProtectionPairActions);
                objectCopy.RcmJobs = RcmDataContractUtils<RcmJob>.ObjectWithSecretsRemoved(this.RcmJobs);
                return objectCopy;
            });
        }

        /// <summary>
        /// Check if two objects are equal
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>true if object are equal else false</returns>
        [SuppressMessage("Microsoft.Performance", "CA1062:Validate arguments passed to public methods.", MessageId = "obj", Justification = "Need to suppress for all partners.")]
        public override bool Equals(object obj)
        {
            OnPremToAzureSourceAgentReplicationSettings other = obj as OnPremToAzureSourceAgentReplicationSettings;
            if (other == null)
                return false;

            // Beyond the base comparison, only the monitoring settings are compared, by value.
            return base.Equals(obj) &&
                object.Equals(other.VmMonitoringMsgSettings, this.VmMonitoringMsgSettings);
        }

        /// <summary>
        /// Get hash code for the complete object.
        /// </summary>
        /// <returns>Hash code</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2303:DoNotHardcodeLocaleSpecificStrings", MessageId = "System.String.Join(System.String,System.Object[])", Justification = "Need to suppress for all partners.")]
        public override int GetHashCode()
        {
            // Throws if VmMonitoringMsgSettings or any of the three collections is null. Two
            // objects with different actions of the same count hash alike, for example counts
            // 2,1,0 give the same hash whatever the items are.
            return string.Join(@"_",
                this.VmMonitoringMsgSettings.ToString(),
                this.RcmJobs.Count,
                this.RcmReplicationPairActions.Count,
                this.RcmProtectionPairActions.Count).GetHashCode();
        }
    }
}
