/*
 * Serializable request describing a private endpoint by id, state and ARM id, plus free-form
 * string properties and string-keyed private link details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class AddPrivateEndpointInput
	{
		[DataMember]		public string PrivateEndpointId { get; set; }

		[DataMember]		public string PrivateEndpointState { get; set; }

		[DataMember]		public string PrivateEndpointArmId { get; set; }

		[DataMember]		public Dictionary<string, string> Properties { get; set; }

		[DataMember]		public Dictionary<string, PrivateLinkDetails> PrivateLinkDetails { get; set; }

		/// <summary>
		/// Starts both dictionaries empty, so entries can be added to a new instance without a null
		/// check.
		/// </summary>
		public AddPrivateEndpointInput()
		{
			this.PrivateLinkDetails = new Dictionary<string, PrivateLinkDetails>();
			Properties = new Dictionary<string, string>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
