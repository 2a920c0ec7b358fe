namespace RcmContract
{
    /// <summary>
    /// Per replication pair properties, keyed by pair in ReplicationSettingsBase.
    /// </summary>
    public class ReplicationProperties
    {
        /// <summary>
        /// Gets or sets replication state paths.
        /// </summary>
        public string ReplicationStateSubFolderPath
        {
            get;
            set;
        }

        /// <summary>
        /// Override base method.
        /// </summary>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
