/*
 * Abstract per-disk failover output; the KnownType entries let the serializer accept either listed
 * subclass wherever this base type is declared.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	[KnownType(typeof(CbtBlobStorageFailoverDiskOutput))]
	[KnownType(typeof(CbtManagedDiskFailoverOutput))]
	public abstract class CbtFailoverDiskOutput
	{
		[DataMember]		public string DiskId { get; set; }



		/// <inheritdoc/>
		public abstract override string ToString();
	}
}
