/*
 * Managed-disk variant of the failover workflow disk details, adding a managed disk id to the
 * inherited SourceDiskId.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class FailoverToAzureWorkflowManagedDiskDetails : FailoverToAzureWorkflowDiskDetailsBase
	{
		[DataMember]		public string ManagedDiskId { get; set; }

		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
