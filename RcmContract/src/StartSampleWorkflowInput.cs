using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	/// <summary>
	/// Sample workflow input.
	/// </summary>
	[DataContract]
	public class StartSampleWorkflowInput
	{
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		[DataMember]
		public string WorkflowName { get; set; }

		/// <summary>
		/// Gets or sets the parameters.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> WorkflowInput { get; set; }

		/// <summary>
		/// Starts empty so parameters can be added without a null check.
		/// </summary>
		public StartSampleWorkflowInput()
		{
			WorkflowInput = new Dictionary<string, string>();
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
