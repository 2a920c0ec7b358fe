/*
 * Serializable description of an identity by type, tenant, principal and authority URL, with a
 * user-assigned resource id serialized last through Order = 2.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class ManagedIdentity
	{
		[DataMember]		public string IdentityType { get; set; }

		[DataMember]		public string TenantId { get; set; }

		[DataMember]		public string PrincipalId { get; set; }

		[DataMember]		public string IdentityAuthorityUrl { get; set; }

		[DataMember(Order = 2)]		public string UserAssignedResourceId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
