/*
 * Storage provider disk input whose ProviderType is always MSVirtualDisk, with disk location,
 * connection string, OS-disk flag and size.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class MSVirtualDiskInput : StorageProviderDiskInput
	{
		/// <summary>
		/// Sealed and ignored by the serializer: the value comes from the concrete type, never from
		/// the payload.
		/// </summary>
		[IgnoreDataMember]
		public sealed override StorageProviderType ProviderType
		{
			get { return StorageProviderType.MSVirtualDisk; }
		}

		[DataMember]		public string DiskId { get; set; }

		[DataMember]		public string DiskPath { get; set; }

		[DataMember]		public string StorageConnectionString { get; set; }

		[DataMember]		public bool IsOperatingSystemDisk { get; set; }

		[DataMember]		public long DiskSize { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
