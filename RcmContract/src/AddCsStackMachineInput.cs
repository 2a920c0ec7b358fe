/*
 * Serializable request holding a machine's identifiers, FQDN and passphrase, with passphrase
 * masking in ToString.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class AddCsStackMachineInput
	{
		[DataMember]		public string MachineId { get; set; }

		[DataMember]		public string BiosId { get; set; }

		[DataMember]		public string Fqdn { get; set; }

		[DataMember]		public string Passphrase { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this, (objectCopy) => {
				// Overwrites Passphrase on the object handed to the callback, then returns that
				// object for formatting.
				objectCopy.Passphrase = "<Removed>";
				return objectCopy;
			});
		}
	}
}
