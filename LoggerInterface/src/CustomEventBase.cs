/*
 * Base for custom events that carry their own trace severity level.
 */
using System.Diagnostics;

namespace LoggerInterface
{
public abstract class CustomEventBase : EventBase
{
    public TraceEventType TraceLevel { get; set; }
}
}
