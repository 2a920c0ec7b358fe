/*
 * Serializable result of starting a test failover, shaped like CbtStartFailoverOutput: recovery
 * point, per-disk outputs and hydration details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtStartTestFailoverOutput
	{
		[DataMember]		public RecoveryPointDetailsForAzure RecoveryPoint { get; set; }

		[DataMember]		public List<CbtFailoverDiskOutput> FailoverDiskDetails { get; set; }

		[DataMember(Order = 2)]		public CbtFailoverHydrationDetails HydrationDetails { get; set; }

		/// <summary>
		/// FailoverDiskDetails starts as an empty list, so disk outputs can be appended to a new
		/// instance directly.
		/// </summary>
		public CbtStartTestFailoverOutput()
		{
			FailoverDiskDetails = new List<CbtFailoverDiskOutput>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
