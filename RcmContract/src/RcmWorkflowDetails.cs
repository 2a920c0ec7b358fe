using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	/// <summary>
	/// Status record for a workflow run; ExecutionStatus holds a Status name as a string.
	/// </summary>
	[DataContract]
	public class RcmWorkflowDetails
	{
		/// <summary>
		/// Gets or sets the Id of the workflow to query.
		/// </summary>
		[DataMember]
		public string WorkflowId { get; set; }

		/// <summary>
		/// Gets or sets the status of the workflow run. One of Pending, Completed, Failed, Cancelled.
		/// </summary>
		[DataMember]
		public string ExecutionStatus { get; set; }

		/// <summary>
		/// Gets or sets the output of the workflow if Status is Completed.
		/// </summary>
		[DataMember]
		public string Output { get; set; }

		/// <summary>
		/// Gets or sets the errors of the workflow if Status is Failed.
		/// </summary>
		[DataMember]
		public List<RcmWorkflowError> Errors { get; set; }

		/// <summary>
		/// Parameterless constructor for deserialization; it leaves Errors null.
		/// </summary>
		public RcmWorkflowDetails()
		{
		}

		/// <summary>
		/// Sets only the ID and status; Output and Errors stay null.
		/// </summary>
		public RcmWorkflowDetails(string workflowId, string executionStatus)
		{
			WorkflowId = workflowId;
			ExecutionStatus = executionStatus;
		}

		/// <summary>
		/// Names for the values ExecutionStatus is given; this enum is itself never serialized.
		/// </summary>
		public enum Status
		{
			Pending, Completed, Failed, Cancelled
		}

		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
