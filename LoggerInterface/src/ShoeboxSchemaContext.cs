/*
 * Shoebox resource details carried inside a log context and serialized with it by DataContract;
 * ShoeboxEventBase copies VaultResourceArmId and ResourceLocation into its own resourceId and
 * location only when those are unset.
 */
namespace LoggerInterface
{
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract]
    public class ShoeboxSchemaContext: IShoeboxSchemaContext
    {
        [DataMember]
        public string VaultResourceArmId { get; set; }

        [DataMember]
        public string AffectedResourceArmId { get; set; }

        [DataMember]
        public string AffectedObjectFriendlyName { get; set; }

        [DataMember]
        public string AffectedObjectId { get; set; }

        [DataMember]
        public string ResourceLocation { get; set; }

        /// <summary>
        /// Writes one labelled, column-aligned line per property, with AffectedObjectId before
        /// AffectedObjectFriendlyName; a null value leaves nothing after the colon.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("VaultResourceArmId           : " + VaultResourceArmId);
            sb.AppendLine("AffectedResourceArmId        : " + AffectedResourceArmId);
            sb.AppendLine("AffectedObjectId             : " + AffectedObjectId);
            sb.AppendLine("AffectedObjectFriendlyName   : " + AffectedObjectFriendlyName);
            sb.AppendLine("ResourceLocation             : " + ResourceLocation);

            return sb.ToString();
        }
    }
}
