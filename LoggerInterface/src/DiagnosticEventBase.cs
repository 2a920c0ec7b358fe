/*
 * Event with a service id and name; LoggerBase overwrites both on continuation chunks.
 */
namespace LoggerInterface
{
    public abstract class DiagnosticEventBase : EventBase
    {
        public int ServiceEventId { get; set; }

        public string ServiceEventName { get; set; }
    }
}
