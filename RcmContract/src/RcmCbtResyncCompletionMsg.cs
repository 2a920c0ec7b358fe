/*
 * Message carrying only the replication session id whose resync has completed.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RcmCbtResyncCompletionMsg
	{
		[DataMember]		public string ReplicationSessionId { get; set; }




		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
