/*
 * Process server certificate details, inheriting every field from ServerAuthDetailsBase unchanged.
 */
namespace RcmContract
{
    public class ProcessServerAuthDetails : ServerAuthDetailsBase
    {
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
