/*
 * Serializable record of one private link, held as plain strings including its identifiers and
 * private IP address, with no format checked here; AddPrivateEndpointInput and
 * UpdatePrivateEndpointInput hold these in string-keyed dictionaries.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class PrivateLinkDetails
	{
		[DataMember]		public string LinkIdentifier { get; set; }

		[DataMember]		public string Id { get; set; }

		[DataMember]		public string PrivateIpAddress { get; set; }

		[DataMember]		public string GroupId { get; set; }

		[DataMember]		public string MemberName { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
