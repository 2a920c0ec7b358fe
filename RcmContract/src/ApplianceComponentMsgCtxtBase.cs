using System.Text;

namespace RcmContract
{
    /// <summary>
    /// Identity fields stamped on component messages; Validate reports every missing field, not
    /// only the first.
    /// </summary>
    public class ApplianceComponentMsgCtxtBase
    {
        /// <summary>
        /// Initializes a new instance of the ApplianceComponentMsgCtxtBase class.
        /// </summary>
        /// <param name="tenantId">Tenant Id of the appliance.</param>
        /// <param name="objectId">Object Id of the appliance in AAD.</param>
        /// <param name="applianceId">Appliance -Id.</param>
        /// <param name="componentName">Appliance component name.</param>
        /// <param name="subscriptionId">Subscription Id.</param>
        /// <param name="containerId">Container Id.</param>
        /// <param name="resourceId">Resource Id.</param>
        /// <param name="resourceLocation">Fabric location of the appliance.</param>
        /// <param name="protectionScenario">Message context that needs to be stamped on the tracing activities from the CX side.</param>
        public ApplianceComponentMsgCtxtBase(
            string tenantId,
            string objectId,
            string applianceId,
            string componentName,
            string subscriptionId,
            string containerId,
            string resourceId,
            string resourceLocation,
            string protectionScenario)
        {
            // Values are stored as given; nothing is checked until Validate is called.
            this.TenantId = tenantId;
            this.ObjectId = objectId;
            this.ApplianceId = applianceId;
            this.ComponentName = componentName;
            this.SubscriptionId = subscriptionId;
            this.ContainerId = containerId;
            this.ResourceId = resourceId;
            this.ResourceLocation = resourceLocation;
            this.ProtectionScenario = protectionScenario;
        }

        /// <summary>
        /// Gets or sets the Tenant Id.
        /// </summary>
        public string TenantId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Object Id.
        /// </summary>
        public string ObjectId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Appliance Id.
        /// </summary>
        public string ApplianceId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Appliance component name.
        /// </summary>
        public string ComponentName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Subscription Id.
        /// </summary>
        public string SubscriptionId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Container Id.
        /// </summary>
        public string ContainerId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Resource Id.
        /// </summary>
        public string ResourceId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Resource fabric location.
        /// </summary>
        public string ResourceLocation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Message context that needs to be stamped on the tracing activities from the CX side.
        /// </summary>
        public string ProtectionScenario
        {
            get;
            set;
        }

        /// <summary>
        /// Get the string associated with the object.
        /// </summary>
        /// <returns>The string associated with the object.</returns>
        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }

        /// <summary>
        /// Checks every field except ProtectionScenario, which may be blank.
        /// </summary>
        public virtual bool Validate(out string validationMsg)
        {
            // Stays true only when no check fails; each failure turns it false and adds a message.
            bool isValid = true;

            StringBuilder messageBuilder = new StringBuilder();

            // IsNullOrWhiteSpace rejects null, empty and space-only values alike.
            if (string.IsNullOrWhiteSpace(this.TenantId))
            {
                isValid = false;
                // Each failure appends a line and then a blank line, so messages read as separate
                // paragraphs.
                messageBuilder.AppendLine("TenantId is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.ObjectId))
            {
                isValid = false;
                messageBuilder.AppendLine("ObjectId is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.SubscriptionId))
            {
                isValid = false;
                messageBuilder.AppendLine("SubsciptionId is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.ContainerId))
            {
                isValid = false;
                messageBuilder.AppendLine("ContainerId is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.ResourceId))
            {
                isValid = false;
                messageBuilder.AppendLine("ResourceId is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.ResourceLocation))
            {
                isValid = false;
                messageBuilder.AppendLine("ResourceLocation is null or contains only white space.");
                messageBuilder.AppendLine();
            }

            // Validate message context elements.
            if (string.IsNullOrWhiteSpace(this.ApplianceId))
            {
                isValid = false;
                messageBuilder.AppendLine("ApplianceId is null or empty.");
                messageBuilder.AppendLine();
            }

            if (string.IsNullOrWhiteSpace(this.ComponentName))
            {
                isValid = false;
                // The message names ComponentType while the property checked is ComponentName.
                messageBuilder.AppendLine("ComponentType is null or empty.");
                messageBuilder.AppendLine();
            }

            // Empty when everything passes; otherwise it lists every failure in check order.
            validationMsg = messageBuilder.ToString();
            return isValid;
        }
    }
}
