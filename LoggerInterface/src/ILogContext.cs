/*
 * Carries the correlation and resource identifiers attached to log events. EventBase copies them
 * into empty event fields, and LogContextPropagator sends the whole instance as JSON.
 */
using System;

namespace LoggerInterface
{
    public interface ILogContext
    {
        Guid ActivityId { get; set; }
        string ServiceActivityId { get; set; }
        string SrsActivityId { get; set; }
        string ClientRequestId { get; set; }
        string SubscriptionId { get; set; }
        string ResourceId { get; set; }
        string ContainerId { get; set; }
        string ResourceLocation { get; set; }
        string AcceptLanguage { get; set; }
    }
}
