/*
 * Extends the basic logger contract with structured log-context access, an event source name, a
 * metrics emitter, and logging of metric and custom events.
 */
using Microsoft.Azure.HybridServices.Metrics;

namespace LoggerInterface
{
public interface ILogger : ILoggerInterface
{
    string GetEventSourceName();
    void SetMetricsEmitter(IMetricsEmitter metricsEmitter);
    void SetLogContext(ILogContext logContext);
    ILogContext GetLogContext();
    ILogContext GetLogContext(string serializedLogContext);
    void LogMetric(CallInfo callerInfo, MetricEventBase metric);
    void LogEvent(CallInfo callerInfo, CustomEventBase customEvent);
}
}
