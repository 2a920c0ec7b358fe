/*
 * Registration and modification inputs for the push install service; neither adds members to its
 * base class, and both only format themselves through RcmSafeToString.
 */
namespace RcmContract
{
    public class ModifyPushInstallServiceInput : ModifyAgentInputBase
    {
        public ModifyPushInstallServiceInput() { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }

    public class RegisterPushInstallServiceInput : RegisterAgentInputBase
    {
        public RegisterPushInstallServiceInput() { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
