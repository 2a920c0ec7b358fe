/*
 * Serializable flag for whether hydration ran during failover, paired with an error object that
 * may be null when there is no hydration failure.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtFailoverHydrationDetails
	{
		[DataMember]		public bool IsHydrationPerformed { get; set; }

		[DataMember]		public CbtFailoverHydrationError HydrationError { get; set; }




		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
