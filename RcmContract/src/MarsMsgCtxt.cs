namespace RcmContract
{
    /// <summary>
    /// Message Context class for Mars to be used to log messages in Kusto.
    /// </summary>
    public class MarsMsgCtxt : ApplianceComponentMsgCtxtBase
    {
        /// <summary>
        /// Initializes a new instance of the MarsMsgCtxt class.
        /// </summary>
        /// <param name="tenantId">Tenant Id of the appliance.</param>
        /// <param name="objectId">Object Id of the appliance in AAD.</param>
        /// <param name="applianceId">Appliance -Id.</param>
        /// <param name="subscriptionId">Subscription Id.</param>
        /// <param name="containerId">Container Id.</param>
        /// <param name="resourceId">Resource Id.</param>
        /// <param name="resourceLocation">Fabric location of the appliance.</param>
        /// <param name="protectionScenario">Message context that needs to be stamped on the tracing activities from the CX side.</param>
        public MarsMsgCtxt(string tenantId, string objectId, string applianceId, string subscriptionId, string containerId, string resourceId, string resourceLocation, string protectionScenario)
            : base(tenantId, objectId, applianceId, "Mars", subscriptionId, containerId, resourceId, resourceLocation, protectionScenario)
        {
        }

        /// <summary>
        /// Get the string associated with the object.
        /// </summary>
        /// <returns>The string associated with the object.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
