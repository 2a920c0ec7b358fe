/*
 * Serializable request identifying the machine to remove by machine id alone.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RemoveCsStackMachineInput
	{
		[DataMember]		public string MachineId { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
