/*
 * Serializable request that names, through one ManagedIdentity object, the identity to delete;
 * formatting goes through RcmSafeToString.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class DeleteManagedIdentityInput
	{
		[DataMember]		public ManagedIdentity ManagedIdentity { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
