/*
 * Abstract base for per-disk failover workflow details; its KnownType entries let the serializer
 * accept either listed subclass in place of this base.
 */
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	[KnownType(typeof(FailoverToAzureWorkflowManagedDiskDetails))]
	[KnownType(typeof(FailoverToAzureWorkflowUnManagedDiskDetails))]
	public abstract class FailoverToAzureWorkflowDiskDetailsBase
	{
		[DataMember]		public string SourceDiskId { get; set; }



		public abstract override string ToString();
	}
}
