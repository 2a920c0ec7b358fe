/*
 * Serializable request with a message context and, for an informational and a critical queue each,
 * a Key Vault URI, secret name and queue name as flat strings; MsgQueueSettings carries similar
 * data grouped into two ServiceBusConfigurationInput objects.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class SetFabricDetailsInput
	{
		[DataMember]		public string MessageContext { get; set; }

		[DataMember]		public string InformationalQueueKeyVaultUri { get; set; }

		[DataMember]		public string InformationalQueueSecretName { get; set; }

		[DataMember]		public string InformationalQueueName { get; set; }

		[DataMember]		public string CriticalQueueKeyVaultUri { get; set; }

		[DataMember]		public string CriticalQueueSecretName { get; set; }

		[DataMember]		public string CriticalQueueName { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
