/*
 * Serializable request to purge protection for one protection pair; the reprotect flag is
 * serialized after the pair id because of Order = 2.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class PurgeProtectionInput
	{
		[DataMember]
		public string ProtectionPairId { get; set; }

		[DataMember(Order = 2)]
		public bool IsOperationTriggeredForReprotect { get; set; }

		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
