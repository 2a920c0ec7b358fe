/*
 * Base for structured log events: it holds correlation, resource and deployment fields plus a
 * message capped at MaxMessageLength characters. SetCallerInformation copies a CallInfo into the
 * event. SetLogContextInformation sets the ambient activity id for the current thread, fills
 * still-empty correlation fields from an ILogContext, and then calls the PopulateEvent hook. Write
 * is the hook subclasses override to emit the event to an EventSource.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using Microsoft.Azure.OpenTelemetry;
using OpenTelemetry;

namespace LoggerInterface
{
public abstract class EventBase
{
    public const int MaxMessageSize = 18000;
    public const int MaxMessageLength = 9000;

    private string message;

    public string? ServiceActivityId { get; set; }
    public string? SRSActivityId { get; set; }
    public string? ClientRequestId { get; set; }
    public string? Message
    {
        get
        {
            return this.message;
        }

        set
        {
            // Every assignment is truncated, so a 12000-character string is stored as its first
            // 9000 characters; null and empty strings pass through unchanged.
            this.message = ShortenString(value);
        }
    }

    public string? ComponentName { get; set; }
    public string? CallerInfo { get; set; }
    public string? SubscriptionId { get; set; }
    public string? ResourceId { get; set; }
    public string? ContainerId { get; set; }
    public string? ResourceLocation { get; set; }
    public string? ServiceName { get; set; }
    public string? DeploymentName { get; set; }
    public string? StampName { get; set; }
    public string? Region { get; set; }
    public int LogLevel { get; set; }
    public string? DeploymentMode { get; set; }

    public void SetCallerInformation(CallInfo callerInfo)
    {
        this.ComponentName = callerInfo.ComponentName;
        this.CallerInfo = callerInfo.ToString();
    }

    public void SetLogContextInformation(ILogContext logContext)
    {
        // Sets both the System.Diagnostics correlation id and the EventSource thread activity id,
        // so events written afterwards on this thread carry the context's ActivityId.
        Trace.CorrelationManager.ActivityId = logContext.ActivityId;
        try
        {
            EventSource.SetCurrentThreadActivityId(logContext.ActivityId);
        }
        catch (System.NotImplementedException)
        {
            // Mono's EventSource keeps no thread activity id.
        }

        // The ?? keeps any value already set on the event; the context only fills fields that are
        // still null.
        this.ServiceActivityId = this.ServiceActivityId ?? logContext.ServiceActivityId;
        this.SRSActivityId = this.SRSActivityId ?? logContext.SrsActivityId;
        this.ClientRequestId = this.ClientRequestId ?? logContext.ClientRequestId;
        this.SubscriptionId = this.SubscriptionId ?? logContext.SubscriptionId;
        this.ResourceId = this.ResourceId ?? logContext.ResourceId;
        this.ContainerId = this.ContainerId ?? logContext.ContainerId;
        this.ResourceLocation = this.ResourceLocation ?? logContext.ResourceLocation;
        this.PopulateEvent(logContext);
    }

    public virtual void PopulateEvent(ILogContext? logContext)
    {}

    public virtual void Write(EventSource eventSource, EventSourceOptions options)
    {}

    private string? ShortenString(string? message)
    {
        if (string.IsNullOrEmpty(message) || message!.Length <= EventBase.MaxMessageLength)
        {
            return message;
        }

        return message.Substring(0, MaxMessageLength);
    }
}
}
