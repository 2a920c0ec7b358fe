/*
 * Message context for the process server component, built from caller-supplied identifiers with
 * the component name fixed by the constructor.
 */
namespace RcmContract
{
    public class ProcessServerMessageContext : ApplianceComponentMsgCtxtBase
    {
        /// <summary>
        /// Passes the eight arguments through in order and inserts the literal component name as
        /// the fourth base argument.
        /// </summary>
        public ProcessServerMessageContext(string tenantId, string objectId, string applianceId, string subscriptionId, string containerId, string resourceId, string resourceLocation, string protectionScenario) : base(tenantId, objectId, applianceId, "ProcessServer", subscriptionId, containerId, resourceId, resourceLocation, protectionScenario) { }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
