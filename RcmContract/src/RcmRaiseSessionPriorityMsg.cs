/*
 * Message naming the session whose priority is to be raised; its only constructor requires the
 * session id.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RcmRaiseSessionPriorityMsg
	{
		[DataMember]		public string SessionId { get; set; }

		public RcmRaiseSessionPriorityMsg(string sessionId)
		{
			SessionId = sessionId;
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
