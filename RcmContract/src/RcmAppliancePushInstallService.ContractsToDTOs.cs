/*
 * Message context for the push install service component, built from caller-supplied identifiers
 * with the component name fixed by the constructor.
 */
namespace RcmContract
{
    public class PushInstallMsgCtxt : ApplianceComponentMsgCtxtBase
    {
        /// <summary>
        /// Forwards the eight arguments in order and supplies the literal component name as the
        /// fourth base argument.
        /// </summary>
        public PushInstallMsgCtxt(string tenantId, string objectId, string applianceId, string subscriptionId, string containerId, string resourceId, string resourceLocation, string protectionScenario) : base(tenantId, objectId, applianceId, "PushInstallService", subscriptionId, containerId, resourceId, resourceLocation, protectionScenario) { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
