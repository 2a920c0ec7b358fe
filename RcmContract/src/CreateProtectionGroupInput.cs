/*
 * Serializable request carrying the settings a new protection group is created with, including
 * TimeSpan intervals and retention, a service endpoint and a list of cluster management ids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class CreateProtectionGroupInput
	{
		[DataMember]		public string Id { get; set; }

		[DataMember]		public TimeSpan AppConsistencyInterval { get; set; }

		[DataMember]		public TimeSpan CrashConsistencyInterval { get; set; }

		[DataMember]		public bool IsMultiVmConsistencyEnabled { get; set; }

		[DataMember]		public TimeSpan RetentionPeriod { get; set; }

		[DataMember]		public string ProtectionServiceUri { get; set; }

		[DataMember]		public string ProtectionServiceLocation { get; set; }

		/// <summary>
		/// PolicyType (Order 2) and ClusterManagementIds (Order 3) are serialized after all
		/// unordered members, in that order.
		/// </summary>
		[DataMember(Order = 2)]		public string PolicyType { get; set; }

		[DataMember(Order = 3)]		public List<string> ClusterManagementIds { get; set; }

		/// <summary>
		/// The list starts empty so ids can be added without a null check.
		/// </summary>
		public CreateProtectionGroupInput()
		{
			ClusterManagementIds = new List<string>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
