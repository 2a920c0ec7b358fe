/*
 * Message reporting initial replication completion with a status string, a list of RcmError
 * entries and, serialized last, the replication session id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RcmCbtInitialReplicationCompletionMsg
	{
		[DataMember]		public string Status { get; set; }

		[DataMember]		public List<RcmError> Errors { get; set; }

		[DataMember(Order = 2)]		public string ReplicationSessionId { get; set; }

		/// <summary>
		/// Errors starts empty, so a success message needs no list assigned.
		/// </summary>
		public RcmCbtInitialReplicationCompletionMsg()
		{
			Errors = new List<RcmError>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
