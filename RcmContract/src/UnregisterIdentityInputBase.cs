/*
 * Abstract base for identity unregistration requests, identifying the identity by tenant id and
 * object id; subclasses inherit this ToString.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public abstract class UnregisterIdentityInputBase
	{
		[DataMember]		public string TenantId { get; set; }

		[DataMember]		public string ObjectId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
