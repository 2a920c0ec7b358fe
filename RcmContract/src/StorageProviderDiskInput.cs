/*
 * Abstract base for storage provider disk inputs; subclasses such as ManagedDiskInput return a
 * fixed ProviderType, and KnownType entries let the serializer accept the listed subclasses.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	[KnownType(typeof(VMwareDiskInput))]
	[KnownType(typeof(ManagedDiskInput))]
	[KnownType(typeof(BlobStorageDiskInput))]
	public abstract class StorageProviderDiskInput
	{
		[IgnoreDataMember]
		public abstract StorageProviderType ProviderType { get; }



		/// <inheritdoc/>
		public abstract override string ToString();
	}
}
