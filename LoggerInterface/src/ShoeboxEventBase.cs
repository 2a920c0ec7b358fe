namespace LoggerInterface
{
    using System;
    using System.Diagnostics.Tracing;

    /// <summary>
    /// Base class for Shoebox related events
    /// </summary>
    public abstract class ShoeboxEventBase
    {
        private string vaultResourceArmId = null;
        public DateTime time { get; set; }

        public string resourceId
        {
            get
            {
                return vaultResourceArmId;
            }
            
            // The setter is called by SetLogContextInformation too, so a value that comes from the
            // context is uppercased as well.
            set // Assign event context values explicitly (via SetLogContextInformation) before considering the underlying schema context
            {
                vaultResourceArmId = value?.ToUpperInvariant(); // Keys must be uppercase for the payloads to be serialized properly
            }
        }

        public string category { get; set; }

        public string level { get; set; }

        private string resourceLocation = null;
        public string location
        {
            get 
            {
                return resourceLocation;
            }

            set // Assign event context values explicitly (via SetLogContextInformation) before considering the underlying schema context
            {
                // Example: "West US" becomes "westus".
                resourceLocation = value?.ToLowerInvariant().Replace(" ", string.Empty); // Locations must be lowercase AND be spaceless    
            }
        }

        public string operationName { get; set; }

        public string properties { get; set; }

        /// <summary>
        /// Values already set on the event are kept; the schema context only fills fields that are
        /// null.
        /// </summary>
        public void SetLogContextInformation(IShoeboxLogContext logContext)
        {
            resourceId = resourceId ?? logContext.ShoeboxProperties?.VaultResourceArmId;
            location = location ?? logContext.ShoeboxProperties?.ResourceLocation;
        }

        /// <summary>
        /// Does nothing here, so a subclass that does not override it writes no event.
        /// </summary>
        public virtual void Write(EventSource eventSource, EventSourceOptions options)
        {
            // Should be impl. by specialized events
        }
    }
}
