/*
 * Serializable request identifying a private endpoint to delete by its id alone.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class DeletePrivateEndpointInput
	{
		[DataMember]		public string PrivateEndpointId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
