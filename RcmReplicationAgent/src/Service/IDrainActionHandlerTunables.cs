/*
 * Drain handler timing tunables, adding an unresponsiveness limit and warning and critical limits
 * for gaps without source files.
 */
using System;
using RcmAgentCommonLib.Service;

namespace RcmReplicationAgent.Service
{
    public interface IDrainActionHandlerTunables : IRcmAgentTaskTunables, ILoggerTunables
    {
        TimeSpan DrainActionHandlerUnresponsiveThreshold { get; }

        TimeSpan FilesNotReceivedFromSourceWarningThreshold { get; }

        TimeSpan FilesNotReceivedFromSourceCriticalThreshold { get; }
    }
}
