/*
 * Serializable request updating a private endpoint by id, with a state string, free-form
 * properties and string-keyed PrivateLinkDetails entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class UpdatePrivateEndpointInput
	{
		[DataMember]		public string PrivateEndpointId { get; set; }

		[DataMember]		public Dictionary<string, string> Properties { get; set; }

		[DataMember]		public string PrivateEndpointState { get; set; }

		[DataMember]		public Dictionary<string, PrivateLinkDetails> PrivateLinkDetails { get; set; }

		/// <summary>
		/// Both dictionaries start empty, so a new instance accepts entries immediately.
		/// </summary>
		public UpdatePrivateEndpointInput()
		{
			Properties = new Dictionary<string, string>();
			this.PrivateLinkDetails = new Dictionary<string, PrivateLinkDetails>();
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
