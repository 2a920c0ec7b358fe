/*
 * Mars registration request, adding only a RcmSafeToString-based ToString to
 * RegisterAgentInputBase.
 */
namespace RcmContract
{
    public class RegisterMarsInput : RegisterAgentInputBase
    {
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
