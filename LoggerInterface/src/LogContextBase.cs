/*
 * Per-request log context whose DataContract members let DataContractUtils round-trip it as XML,
 * so a serialized string passed to SetLogContext can be rebuilt and stored in LoggerBase's
 * AsyncLocal.
 */
namespace LoggerInterface
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public abstract class LogContextBase : MarshalByRefObject, ILogContext, IShoeboxLogContext
    {
        [DataMember]
        public Guid ActivityId { get; set; }

        [DataMember]
        public string ServiceActivityId { get; set; }

        [DataMember]
        public string SrsActivityId { get; set; }

        [DataMember]
        public string ClientRequestId { get; set; }

        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string ResourceId { get; set; }

        [DataMember]
        public string ContainerId { get; set; }

        [DataMember]
        public string ResourceLocation { get; set; }

        /// <summary>
        /// When this is null, GetAcceptLanguage returns "en-US" instead.
        /// </summary>
        [DataMember]
        public string AcceptLanguage { get; set; }

        /// <summary>
        /// Kept out of serialization because it only re-exposes ShoeboxSchemaContext through the
        /// interface, which ShoeboxEventBase reads for the resource id and location.
        /// </summary>
        [IgnoreDataMember]
        public IShoeboxSchemaContext ShoeboxProperties => ShoeboxSchemaContext;

        [DataMember]
        public ShoeboxSchemaContext ShoeboxSchemaContext { get; set; }
    }
}
