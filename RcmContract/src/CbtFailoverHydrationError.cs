/*
 * Serializable hydration error made of a code, a retriable flag and a string-to-string bag of
 * extra properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CbtFailoverHydrationError
	{
		[DataMember]		public string ErrorCode { get; set; }

		[DataMember]		public bool IsRetriable { get; set; }

		[DataMember]		public Dictionary<string, string> CustomProperties { get; set; }

		/// <summary>
		/// CustomProperties starts empty, so new instances can take entries directly.
		/// </summary>
		public CbtFailoverHydrationError()
		{
			CustomProperties = new Dictionary<string, string>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
