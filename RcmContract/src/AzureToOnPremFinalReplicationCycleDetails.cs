/*
 * Serializable description of a final replication cycle's bookmark for one protection pair.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class AzureToOnPremFinalReplicationCycleDetails
	{
		[DataMember]		public string ProtectionPairId { get; set; }

		[DataMember]		public string BookmarkType { get; set; }

		[DataMember]		public string BookmarkId { get; set; }

		/// <summary>
		/// Nothing in this type checks the DateTime kind or the keys; entries are stored as given.
		/// </summary>
		[DataMember]		public Dictionary<String, DateTime> BookmarkIssuedTimeStampUtc { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
