/*
 * Storage provider disk input whose ProviderType is always VMware, identifying a disk by id and
 * path and flagging whether it is the OS disk.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class VMwareDiskInput : StorageProviderDiskInput
	{
		[IgnoreDataMember]
		public sealed override StorageProviderType ProviderType
		{
			get { return StorageProviderType.VMware; }
		}

		[DataMember]		public string DiskId { get; set; }

		[DataMember]		public string DiskPath { get; set; }

		[DataMember]		public bool IsOperatingSystemDisk { get; set; }



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
