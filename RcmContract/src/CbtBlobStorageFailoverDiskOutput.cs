/*
 * Failover disk output variant that adds a blob URI to the DiskId inherited from
 * CbtFailoverDiskOutput.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtBlobStorageFailoverDiskOutput : CbtFailoverDiskOutput
	{
		[DataMember]		public string BlobUri { get; set; }

		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
