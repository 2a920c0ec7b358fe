namespace RcmContract
{
    /// <summary>
    /// Mars Health Msg.
    /// Contends all the data that describes the status of all mars components in the appliance running on IR.
    /// </summary>
    public class MarsComponentHealthMsg : ApplianceComponentHealthMsgBase
    {
        /// <summary>
        /// Adds nothing; health issues come from the base class list.
        /// </summary>
        public MarsComponentHealthMsg()
        {
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
