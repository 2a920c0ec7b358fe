/*
 * Holds five identity strings for a message publisher, set together by the constructor and
 * rendered through RcmSafeToString. Values are stored as given, without null or format checks, and
 * stay publicly settable.
 */
namespace RcmContract
{
    public class PublisherDetails
    {
        /// <summary>
        /// All five parameters are strings, so swapped arguments still compile and are stored under
        /// the wrong property.
        /// </summary>
        public PublisherDetails(string publisherId, string tenantId, string objectId, string machineId, string componentId)
        {
            this.PublisherId = publisherId;
            this.TenantId = tenantId;
            this.ObjectId = objectId;
            this.MachineId = machineId;
            this.ComponentId = componentId;
        }

        public string PublisherId
        {
            get;
            set;
        }

        public string TenantId
        {
            get;
            set;
        }

        public string ObjectId
        {
            get;
            set;
        }

        public string MachineId
        {
            get;
            set;
        }

        public string ComponentId
        {
            get;
            set;
        }

        public override string ToString()
        {
            return RcmDataContractUtils.RcmSafeToString(this);
        }
    }
}
