/*
 * HealthEvent subtype that adds an event type and an optional source disk id to the common event
 * fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;




namespace RcmContract
{
	[DataContract]
	public class RcmProtectionHealthEvent : HealthEvent
	{
		[DataMember]		public string EventType { get; set; }

		[DataMember]		public string SourceDiskId { get; set; }

		/// <summary>
		/// The first five arguments go to HealthEvent's constructor; omitting sourceDiskId leaves
		/// SourceDiskId null.
		/// </summary>
		public RcmProtectionHealthEvent(
			string eventCode,
			string eventSeverity,
			string eventSource,
			long eventTime,
			Dictionary<string, string> messageParams,
			string eventType,
			string sourceDiskId = null)
			: base(eventCode, eventSeverity, eventSource, eventTime, messageParams)
		{
			EventType = eventType;
			SourceDiskId = sourceDiskId;
		}



		public override string ToString()
		{
			return RcmDataContractUtils.RcmSafeToString(this);
		}
	}
}
