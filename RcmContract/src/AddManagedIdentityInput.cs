/*
 * Serializable request wrapping a single ManagedIdentity; ToString hands formatting to
 * RcmDataContractUtils.RcmSafeToString.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class AddManagedIdentityInput
	{
		[DataMember]		public ManagedIdentity ManagedIdentity { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
