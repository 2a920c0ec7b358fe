/*
 * Mars modify request, adding only a RcmSafeToString-based ToString override.
 */
namespace RcmContract
{
    public class ModifyMarsInput : ModifyAgentInputBase
    {
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
