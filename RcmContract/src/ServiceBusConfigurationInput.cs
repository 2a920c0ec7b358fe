/*
 * Holds a Key Vault URI, a connection string secret name and a queue name as strings;
 * MsgQueueSettings holds two of these.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class ServiceBusConfigurationInput
	{
		[DataMember]		public string KeyVaultUri { get; set; }

		[DataMember]		public string ConnectionStringSecretName { get; set; }

		[DataMember]		public string QueueName { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
