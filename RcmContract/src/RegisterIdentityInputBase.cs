/*
 * Abstract base holding the resource, container, tenant, object and audience fields of an identity
 * registration request; derived types inherit these members and this ToString.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public abstract class RegisterIdentityInputBase
	{
		[DataMember]		public string ResourceLocation { get; set; }

		[DataMember]		public string ResourceId { get; set; }

		[DataMember]		public string ContainerId { get; set; }

		[DataMember]		public string ContainerUniqueName { get; set; }

		[DataMember]		public string TenantId { get; set; }

		[DataMember]		public string ObjectId { get; set; }

		[DataMember]		public string Audience { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
