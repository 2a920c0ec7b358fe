/*
 * Wraps ServiceController so callers can check whether a service exists, and can start or stop one
 * and wait until it reaches that state. Initialize stores the timeout source and the logger in
 * static fields. StartService and StopService read those fields, so Initialize must run before
 * them. IsServiceInstalled needs neither field.
 */
namespace RcmAgentCommonLib.Utilities
{
    using System;
    using System.ServiceProcess;
    using global::LoggerInterface;
    using RcmAgentCommonLib.Service;

    public interface IServiceControllerTunables
    {
        TimeSpan ServiceStartStopTimeout { get; }
    }

    /// <summary>
    /// Starts and stops services through the service manager and waits for them to get there.
    /// </summary>
    public static class ServiceControllerHelper
    {
        /// <summary>
        /// Shared by every caller in the process; set by Initialize and null until then.
        /// </summary>
        private static IServiceControllerTunables tunables;
        private static ILogger logger;

        public static void Initialize(IServiceControllerTunables serviceTunables, ILogger serviceLogger, IServiceProperties serviceProperties)
        {
            tunables = serviceTunables;
            logger = serviceLogger;
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    // ServiceControllerStatus values start at Stopped = 1, so any status that can
                    // be read is nonzero. For a name with no service, reading Status throws
                    // InvalidOperationException, which the catch turns into false.
                    return controller.Status != 0;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static void StartService(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                // A service that is already running is not started again; the call only logs.
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    logger.LogInfo(CallInfo.Site(), "Starting service '{0}'.", serviceName);
                    controller.Start();
                    // When initialized with ServiceTunables, this waits up to two minutes. Past
                    // that, WaitForStatus throws System.ServiceProcess.TimeoutException to the
                    // caller.
                    controller.WaitForStatus(ServiceControllerStatus.Running, tunables.ServiceStartStopTimeout);
                }

                logger.LogInfo(CallInfo.Site(), "Service '{0}' is running.", serviceName);
            }
        }

        public static void StopService(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                // Any state other than Stopped, StopPending included, leads to Stop and the wait.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    logger.LogInfo(CallInfo.Site(), "Stopping service '{0}'.", serviceName);
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, tunables.ServiceStartStopTimeout);
                }

                logger.LogInfo(CallInfo.Site(), "Service '{0}' is stopped.", serviceName);
            }
        }
    }
}
