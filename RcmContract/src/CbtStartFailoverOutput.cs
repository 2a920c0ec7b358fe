/*
 * Serializable result of starting a failover: a recovery point, per-disk outputs that may be any
 * KnownType subclass, and hydration details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtStartFailoverOutput
	{
		[DataMember]		public RecoveryPointDetailsForAzure RecoveryPoint { get; set; }

		[DataMember]		public List<CbtFailoverDiskOutput> FailoverDiskDetails { get; set; }

		/// <summary>
		/// Order = 2 places this member after the unordered members in serialized output.
		/// </summary>
		[DataMember(Order = 2)]		public CbtFailoverHydrationDetails HydrationDetails { get; set; }

		public CbtStartFailoverOutput()
		{
			FailoverDiskDetails = new List<CbtFailoverDiskOutput>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
