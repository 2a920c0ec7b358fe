/*
 * Storage provider disk input whose ProviderType is always ManagedDisk, describing the disk by ARM
 * id, storage account type and size.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class ManagedDiskInput : StorageProviderDiskInput
	{
		/// <summary>
		/// Not serialized, and subclasses cannot override it further.
		/// </summary>
		[IgnoreDataMember]
		public sealed override StorageProviderType ProviderType
		{
			get { return StorageProviderType.ManagedDisk; }
		}

		[DataMember]		public string StorageAccountType { get; set; }

		[DataMember]		public string DiskArmId { get; set; }

		[DataMember]		public long DiskSize { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
