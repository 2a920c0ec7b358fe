/*
 * Serializable debugging snapshot of one workflow, holding its identity, current task, state and
 * failure text as strings, a DateTime timestamp and a list of RcmJob entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RcmWorkflowExtendedDebuggingDetails
	{
		[DataMember]		public string WorkflowId { get; set; }

		[DataMember]		public string WorkflowName { get; set; }

		[DataMember]		public string CurrentTask { get; set; }

		[DataMember]		public string TaskState { get; set; }

		[DataMember]		public string Data { get; set; }

		[DataMember]		public string FailureDetails { get; set; }

		[DataMember]		public string ExecutionStack { get; set; }

		[DataMember]		public DateTime Timestamp { get; set; }

		[DataMember]		public List<RcmJob> Jobs { get; set; }

		/// <summary>
		/// Jobs starts as an empty list; the other members keep their defaults until set.
		/// </summary>
		public RcmWorkflowExtendedDebuggingDetails()
		{
			Jobs = new List<RcmJob>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
