/*
 * Failover disk output variant that adds a managed disk id to the DiskId inherited from the base.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtManagedDiskFailoverOutput : CbtFailoverDiskOutput
	{
		[DataMember]		public string ManagedDiskId { get; set; }

		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
