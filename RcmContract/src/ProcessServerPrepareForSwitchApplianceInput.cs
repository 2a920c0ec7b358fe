using System.Collections.Generic;

namespace RcmContract
{
    /// <summary>
    /// Input to prepare a process server for an appliance switch for one source machine.
    /// </summary>
    public class ProcessServerPrepareForSwitchApplianceInput
    {

        /// <summary>
        /// Source machine Id.
        /// </summary>
        public string SourceMachineId
        {
            get;
            set;
        }

        /// <summary>
        /// Source Machine disk Ids for which switch appliance is going to be called.
        /// This will be a null list if all protected disks are supposed to be switched.
        /// </summary>
        public List<string> SourceDiskIds
        {
            // No constructor sets this, so it stays null by default, which means every protected
            // disk.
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
