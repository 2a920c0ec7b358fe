using System.Runtime.Serialization;




namespace RcmContract
{
	/// <summary>
	/// Switch-back to CS stack input.
	/// </summary>
	[DataContract]
	public class SwitchBackToCsStackInput
	{
		/// <summary>
		/// Gets or sets the machine ID.
		/// </summary>
		[DataMember]
		public string MachineId { get; set; }

		/// <summary>
		/// Gets or sets the workflow ID.
		/// </summary>
		[DataMember]
		public string WorkflowId { get; set; }

		/// <inheritdoc />
		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
