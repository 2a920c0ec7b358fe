/*
 * Pairs a protection group id with a protection service group id in a serializable contract.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class ProtectionGroupDetails
	{
		[DataMember]		public string ProtectionGroupId { get; set; }

		[DataMember]		public string ProtectionServiceGroupId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
