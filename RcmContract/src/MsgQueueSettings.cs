/*
 * Groups a message context string with two ServiceBusConfigurationInput objects, one for a
 * critical queue and one for an info queue.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class MsgQueueSettings
	{
		[DataMember]		public string MessageContext { get; set; }

		[DataMember]		public ServiceBusConfigurationInput CriticalQueueConfig { get; set; }

		[DataMember]		public ServiceBusConfigurationInput InfoQueueConfig { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
