namespace RcmReprotectAgent.Service
{
    using System;
    using System.Net;
    using Microsoft.ServiceBus;
    using RcmAgentCommonLib.Config;
    using RcmAgentCommonLib.Service;
    using RcmAgentCommonLib.Utilities;

    /// <summary>
    /// The agent's tunables.
    /// </summary>
    public sealed class ServiceTunables : ILoggerTunables, IRcmAgentTaskTunables, IServiceControllerTunables, IConfiguratorTunables,
        IRcmProcessBasedAgentTaskTunables, IReportVmHealthActionHandlerTunables
    {
        public static readonly ServiceTunables Instance = new ServiceTunables();

        private ServiceTunables()
        {
        }

        public bool IsDebugLoggingEnabled => false;

        public TimeSpan TaskStopTimeout => TimeSpan.FromMinutes(2);

        public TimeSpan ServiceStartStopTimeout => TimeSpan.FromMinutes(2);

        public TimeSpan RcmConnectionTimeout => TimeSpan.FromSeconds(30);

        public int RcmApiRetryCount => 3;

        public TimeSpan RcmApiRetryInterval => TimeSpan.FromSeconds(5);

        /// <summary>
        /// How often the running service refreshes its settings from RCM.
        /// </summary>
        public TimeSpan SettingsRefreshInterval => TimeSpan.FromMinutes(1);

        public bool SkipServerSslCertValidation => false;

        public SecurityProtocolType SecurityProtocolType => SecurityProtocolType.Tls12;

        public ConnectivityMode ServiceBusConnectivityMode => ConnectivityMode.Https;

        /// <summary>
        /// How long after the sync program ends it is run again.
        /// </summary>
        public TimeSpan ProcessRunInterval => TimeSpan.FromMinutes(5);

        public int MaxConcurrentProcesses => 8;

        public TimeSpan MinWaitTimeBetweenPeriodicReportingOfVmHealth => TimeSpan.FromMinutes(5);

        public TimeSpan RpoWarningThreshold => TimeSpan.FromMinutes(30);

        public TimeSpan RpoCriticalThreshold => TimeSpan.FromHours(1);
    }
}
