/*
 * Serializable request identifying the protection group to remove by its id.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RemoveProtectionGroupInput
	{
		[DataMember]		public string ProtectionGroupId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
