/*
 * Serializable record of a registered identity, repeating the tenant, object, audience, resource
 * and container fields of RegisterIdentityInputBase and adding a protection service URI.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RegisteredIdentityDetails
	{
		[DataMember]		public string TenantId { get; set; }

		[DataMember]		public string ObjectId { get; set; }

		[DataMember]		public string Audience { get; set; }

		[DataMember]		public string ResourceLocation { get; set; }

		[DataMember]		public string ResourceId { get; set; }

		[DataMember]		public string ContainerId { get; set; }

		[DataMember]		public string ContainerUniqueName { get; set; }

		[DataMember]		public string ProtectionServiceUri { get; set; }

		/// <summary>
		/// SubscriptionId carries Order = 2, so it is serialized after every unordered member.
		/// </summary>
		[DataMember(Order = 2)]		public string SubscriptionId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
