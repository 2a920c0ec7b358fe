/*
 * Serializable result of applying a final replication bookmark, with the bookmark id, a status
 * string and a failure reason.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class AzureToOnPremFinalReplicationApplyDetails
	{
		[DataMember]		public string BookmarkId { get; set; }

		[DataMember]		public string Status { get; set; }

		[DataMember]		public string FailureReason { get; set; }




		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
