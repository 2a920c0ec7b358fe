/*
 * Request to suspend replication for a session, extending ReplicationAsyncApiInputBase with a
 * session id and an option string.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtSuspendReplicationInput : ReplicationAsyncApiInputBase
	{
		[DataMember]		public string ReplicationSessionId { get; set; }

		[DataMember(Order = 2)]		public string SuspendReplicationOption { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
