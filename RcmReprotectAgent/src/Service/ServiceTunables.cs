/*
 * Supplies fixed values for every tunable interface that the agent's parts take, all from one
 * shared Instance. Each property returns a constant, so nothing here reads configuration or
 * changes while the agent runs.
 */
namespace RcmReprotectAgent.Service
{
    using System;
    using System.Net;
    using Microsoft.ServiceBus;
    using RcmAgentCommonLib.Config;
    using RcmAgentCommonLib.Service;
    using RcmAgentCommonLib.Utilities;
    using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;

    /// <summary>
    /// The agent's tunables.
    /// </summary>
    public sealed class ServiceTunables : ILoggerTunables, IRcmAgentTaskTunables, IServiceControllerTunables, IConfiguratorTunables,
        IDrainActionHandlerTunables, IReplicationStateManagerTunables, IDifferentialFileDownloaderTunables, IDifferentialFileApplierTunables, IDifferentialFileDeleterTunables,
        IRcmProcessBasedAgentTaskTunables, IReportVmHealthActionHandlerTunables
    {
        /// <summary>
        /// The one shared instance; the private constructor allows no other.
        /// </summary>
        public static readonly ServiceTunables Instance = new ServiceTunables();

        private ServiceTunables()
        {
        }

        public bool DebugLoggingEnabled => false;

        public TimeSpan TaskStopTimeout => TimeSpan.FromMinutes(2);

        /// <summary>
        /// ServiceControllerHelper waits this long for a service to reach Running or Stopped before
        /// WaitForStatus times out.
        /// </summary>
        public TimeSpan ServiceStartStopTimeout => TimeSpan.FromMinutes(2);

        public TimeSpan RcmConnectionTimeout => TimeSpan.FromSeconds(30);

        /// <summary>
        /// Read together with RcmApiRetryInterval: a count of 3 with 5 seconds between attempts.
        /// </summary>
        public int RcmApiRetryCount => 3;

        public TimeSpan RcmApiRetryInterval => TimeSpan.FromSeconds(5);

        /// <summary>
        /// How often the running service refreshes its settings from RCM.
        /// </summary>
        public TimeSpan SettingsRefreshInterval => TimeSpan.FromMinutes(1);

        /// <summary>
        /// How long the drain job waits between runs when there is nothing to drain.
        /// </summary>
        public TimeSpan DrainLogsInterval => TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long before the log container's SAS expires it is renewed.
        /// </summary>
        public TimeSpan SasRenewalWindow => TimeSpan.FromHours(1);

        public bool IsNaggleEnabled => false;

        public uint MaxDiferentialFilesToEnumerate => 100;

        /// <summary>
        /// These limits and queue lengths size the download, parse, apply and delete stages.
        /// Downloads run 4 at a time with a queue of 8, parsing 2 at a time with a queue of 4, the
        /// applier has a queue of 4, and deletes run 4 at a time with a queue of 8.
        /// </summary>
        public int MaxConcurrentDownloads => 4;

        public int MaxQueueLengthForDifferentialDownloader => 8;

        public int MaxConcurrentFilesToParse => 2;

        public int MaxQueueLengthForDifferentialParser => 4;

        public int MaxQueueLengthForDifferentialApplier => 4;

        public int MaxConcurrentDeletes => 4;

        public int MaxQueueLengthForDifferentialDeleter => 8;

        public TimeSpan RpoThresholdRequiringResync => TimeSpan.FromDays(7);

        public TimeSpan MinElapsedTimeSinceLastSyncToCheckForLag => TimeSpan.FromHours(6);

        public int MaxRpoLagPercentageSinceLastResync => 200;

        public bool IsResyncDuetoRpoLagEnabled => false;

        public bool IsChecksumValidationEnabled => true;

        public bool CheckAndVerifyLogsAppliedDI => true;

        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes (4 MiB).
        /// </summary>
        public uint MaxAsyncIoSize => 4 * 1024 * 1024;

        public uint MaxAsyncWrites => 16;

        /// <summary>
        /// 64 MiB, which is exactly MaxAsyncWrites (16) times MaxAsyncIoSize (4 MiB).
        /// </summary>
        public uint MaxMemoryUsageForAsyncIo => 64 * 1024 * 1024;

        public bool IsDiskWriteFlushEnabled => true;

        public bool IsApplyStatsLoggingEnabled => true;

        /// <summary>
        /// 1,048,576 bytes (1 MiB).
        /// </summary>
        public long SparsenessThresholdForWriteRandomness => 1024 * 1024;

        public bool IsDeleteStatsLoggingEnabled => true;

        public bool SkipServerSslCertValidation => false;

        /// <summary>
        /// A single protocol value: TLS 1.2.
        /// </summary>
        public SecurityProtocolType SecurityProtocolType => SecurityProtocolType.Tls12;

        public ConnectivityMode ServiceBusConnectivityMode => ConnectivityMode.Https;

        /// <summary>
        /// How long after the sync program ends it is run again.
        /// </summary>
        public TimeSpan ProcessRunInterval => TimeSpan.FromMinutes(5);

        public TimeSpan MinWaitTimeBetweenPeriodicReportingOfVmHealth => TimeSpan.FromMinutes(5);

        /// <summary>
        /// The warning threshold of 30 minutes sits below the critical threshold of one hour.
        /// </summary>
        public TimeSpan RpoWarningThreshold => TimeSpan.FromMinutes(30);

        public TimeSpan RpoCriticalThreshold => TimeSpan.FromHours(1);
    }
}
