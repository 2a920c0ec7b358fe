/*
 * Health report for the push install service component; it adds nothing to its base class and
 * formats itself through RcmDataContractUtils.RcmSafeToString.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace RcmContract
{
    public class PushInstallServiceComponentHealthMsg : ApplianceComponentHealthMsgBase
    {
        public PushInstallServiceComponentHealthMsg() { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
