/*
 * Serializable per-disk failover record linking a source VHD id to a target blob URL, with a
 * managed disk id serialized last through Order = 2.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class FailoverToAzureWorkflowDiskDetails
	{
		[DataMember]		public string SourceVhdId { get; set; }

		[DataMember]		public string TargetBlobUrl { get; set; }

		[DataMember(Order = 2)]		public string ManagedDiskId { get; set; }




		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
