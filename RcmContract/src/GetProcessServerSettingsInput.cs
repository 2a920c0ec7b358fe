/*
 * Process server settings request; ToString renders it through RcmSafeToString.
 */
namespace RcmContract
{
    public class GetProcessServerSettingsInput : GetSettingsInputBase
    {
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
