/*
 * Entry point for the reprotect agent process. It first sets up shared process state that the
 * later code relies on: the logging context, configuration, diagnostics, metrics, the storage and
 * service-control helpers, and the TLS and Service Bus connection settings. With no arguments it
 * hands the agent service to the Windows service host. With arguments it parses one command-line
 * action and runs the matching Configurator operation, or runs the service in the console for
 * debugging. Command failures are logged, written to standard error and turned into exit code 1;
 * otherwise the process returns 0.
 */
namespace RcmReprotectAgent.Main
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;
    using AzureStorageHelpers;
    using Microsoft.Azure.HybridServices.Metrics;
    using RcmAgentCommonLib.Config.CmdLineInputs;
    using RcmAgentCommonLib.Config.Utilities;
    using RcmAgentCommonLib.ErrorHandling;
    using RcmAgentCommonLib.Logger.Diagnostics;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Service;
    using RcmAgentCommonLib.Utilities;
    using RcmReprotectAgent.ErrorHandling;
    using RcmReprotectAgent.Config;
    using RcmReprotectAgent.Config.CmdLineInputs;
    using RcmReprotectAgent.Config.SerializedContracts;
    using RcmReprotectAgent.LoggerInterface;
    using RcmReprotectAgent.Service;
    using Microsoft.ServiceBus;

    /// <summary>
    /// Agent entry point
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Main function, starting point for the target
        /// </summary>
        /// <param name="args">Arguments.</param>
        /// <returns>Returns an integer to the OS.</returns>
        public static int Main(string[] args)
        {
            // A null or empty argument list selects service mode, which is how the service host
            // launches the executable; any argument at all selects command-line mode.
            bool runAsService = args == null || args.Length == 0;

            // Initialize logger now and update context later once configuration is loaded.
            // This is to ensure that exceptions during initialization land in the log file.
            Logger.Instance.InitializeLogContext(ServiceProperties.Instance.DefaultMachineIdentifier, 
                                                 "CA491AFA-B95E-4DD8-BF73-B2AF16431937");

            // Configuration is loaded only after the logger exists, so a failure while reading it
            // is still logged under the default machine identifier set just above.
            ServiceConfigurationSettings configSettings = Configurator.Instance.GetConfig();

            // Use the configuration settings to update the log context. This is to ensure that go
            // forward logs have adequate context to isolate.
            Logger.Instance.MergeLogContext(new LogContext
            {
                ApplianceId = configSettings.MachineIdentifier,
                SubscriptionId = configSettings.SubscriptionId,
                ContainerId = configSettings.ContainerId,
                ResourceId = configSettings.ResourceId,
                ResourceLocation = configSettings.ResourceLocation
            });

            // The last argument is true in command-line mode and false when running as a service,
            // so diagnostics can tell the two launch modes apart.
            RcmAgentDiagnostics.Initialize(
                ServiceProperties.Instance,
                ServiceTunables.Instance,
                Configurator.Instance,
                Logger.Instance,
                !runAsService);

            // One emitter instance is shared by the agent metrics and the logger, so both report
            // through the same channel.
            IMetricsEmitter metricsEmitter = new RcmReprotectAgentMetricsEmitter();
            RcmReprotectAgentMetrics.Initialize(metricsEmitter);
            Logger.Instance.SetMetricsEmitter(metricsEmitter);

            // Both helper libraries are initialized before the service object is built and before
            // any command runs, so everything after this point can use them.
            AzureStorageHelperLibrary.Initialize(Logger.Instance);
            ServiceControllerHelper.Initialize(
                ServiceTunables.Instance, 
                Logger.Instance,
                ServiceProperties.Instance);
            
            // The callback is added only when the tunable asks to skip server certificate
            // validation; otherwise the platform's default handling stays in effect for the whole
            // process.
            if (ServiceTunables.Instance.SkipServerSslCertValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateCertificate;
            }

            // These settings apply to all outgoing HTTP and Service Bus connections made later in
            // the process, so they must be set before the service or any command opens a
            // connection.
            ServicePointManager.SecurityProtocol = ServiceTunables.Instance.SecurityProtocolType;
            ServiceBusEnvironment.SystemConnectivity.Mode = ServiceTunables.Instance.ServiceBusConnectivityMode;

            // The same single service instance is used both by the service host and by the
            // interactive debug run.
            ServiceBase[] servicesToRun = new ServiceBase[] { new RcmReprotectAgentService() };

            if (runAsService)
            {
                // This call blocks until the service host stops the service, after which Main
                // returns 0.
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                // Override the activity Id with the one passed in (if any)
                try
                {
                    // Named values such as ClientRequestId and ActivityId are read from this
                    // parser, and its ActionName chooses the branch below.
                    CmdLineParser<LogContext> commandLineInputs = new CmdLineParser<LogContext>(args, Logger.Instance, ServiceProperties.Instance);
                    string clientRequestId = commandLineInputs["ClientRequestId"];
                    string activityId = commandLineInputs["ActivityId"];
                    Guid activityGuid;

                    // A missing or malformed activity Id, for example "abc", does not stop the
                    // command; the logger's current activity Id is kept instead.
                    if (!Guid.TryParse(activityId, out activityGuid))
                    {
                        Logger.Instance.LogError($"Unable to assign activity Id in the log context as the input value '{activityId}' is improper, using default activity ID.");
                        activityGuid = Logger.Instance.GetCurrentActivityId();
                    }

                    Logger.Instance.MergeLogContext(new LogContext
                    {
                        ClientRequestId = clientRequestId,
                        ActivityId = activityGuid
                    });

                    // The action name is lower-cased, so matching ignores case: "Configure" and
                    // "CONFIGURE" both reach the configure branch.
                    switch (commandLineInputs.ActionName.ToLower())
                    {
                        case "runinteractive": // For debug
                            RunInteractively(servicesToRun);
                            break;

                        case "configure":
                            ConfigureInput configureInput;
                            try
                            {
                                // When the arguments do not fit the input type, the usage text for
                                // this action is logged and the exception is rethrown. The outer
                                // catch then turns it into exit code 1.
                                configureInput = commandLineInputs.CreateInputObject<ConfigureInput>();
                            }
                            catch (Exception)
                            {
                                Logger.Instance.LogError("Syntax error.\n" + commandLineInputs.ShowUsage<ConfigureInput>(
                                    ServiceProperties.Instance.ServiceExecutableName,
                                    commandLineInputs.ActionName.ToLower()));
                                throw;
                            }

                            Configurator.Instance.Configure(configureInput);
                            break;

                        case "register":
                            RegisterInput registerInput;
                            try
                            {
                                registerInput = commandLineInputs.CreateInputObject<RegisterInput>();
                            }
                            catch (Exception)
                            {
                                Logger.Instance.LogError("Syntax error.\n" + commandLineInputs.ShowUsage<RegisterInput>(
                                    ServiceProperties.Instance.ServiceExecutableName,
                                    commandLineInputs.ActionName.ToLower()));
                                throw;
                            }

                            Configurator.Instance.Register(registerInput);
                            break;

                        case "start":
                            // Start and stop take no further input, so no input object is built
                            // for them.
                            Configurator.Instance.StartService();
                            break;

                        case "stop":
                            Configurator.Instance.StopService();
                            break;

                        case "updatewebproxy":
                            UpdateWebProxyInput updateProxyInput;
                            try
                            {
                                updateProxyInput = commandLineInputs.CreateInputObject<UpdateWebProxyInput>();
                            }
                            catch (Exception)
                            {
                                Logger.Instance.LogError("Syntax error.\n" + commandLineInputs.ShowUsage<UpdateWebProxyInput>(
                                    ServiceProperties.Instance.ServiceExecutableName,
                                    commandLineInputs.ActionName.ToLower()));
                                throw;
                            }

                            Configurator.Instance.UpdateWebProxy(updateProxyInput);

                            break;

                        case "unregister":
                            UnregisterInput unregisterInput;
                            try
                            {
                                unregisterInput = commandLineInputs.CreateInputObject<UnregisterInput>();
                            }
                            catch (Exception)
                            {
                                Logger.Instance.LogError("Syntax error.\n" + commandLineInputs.ShowUsage<UnregisterInput>(
                                    ServiceProperties.Instance.ServiceExecutableName,
                                    commandLineInputs.ActionName.ToLower()));
                                throw;
                            }

                            Configurator.Instance.Unregister(unregisterInput);
                            break;

                        case "unconfigure":
                            UnconfigureInput unconfigureInput;
                            try
                            {
                                unconfigureInput = commandLineInputs.CreateInputObject<UnconfigureInput>();
                            }
                            catch (Exception)
                            {
                                Logger.Instance.LogError("Syntax error.\n" + commandLineInputs.ShowUsage<UnconfigureInput>(
                                    ServiceProperties.Instance.ServiceExecutableName,
                                    commandLineInputs.ActionName.ToLower()));
                                throw;
                            }

                            Configurator.Instance.Unconfigure(unconfigureInput);
                            break;

                        // This action takes no input object and applies to every replication at
                        // once.
                        case "setresyncrequiredforallreplications":
                            Configurator.Instance.SetResyncRequiredForAllReplications();
                            break;

                        // Any action name not listed here throws, and the outer catch reports it
                        // as a failure with exit code 1.
                        default:
                            throw new NotSupportedException();

                        // Install and uninstall are accepted without doing anything here and end
                        // with exit code 0.
                        case "install":
                        case "uninstall":
                            // Do nothing
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Every command-mode failure ends here, including rethrown syntax errors. The
                    // exception is logged in full and converted to an agent error in the caller's
                    // accept language. The error is also written to standard error before the
                    // process returns 1.
                    Logger.Instance.LogException(exception);
                    RcmAgentError error = exception.ToRcmAgentError(Logger.Instance.GetAcceptLanguage());
                    Logger.Instance.LogError(
                        $"Operation '{string.Join(" ", args)}' failed with error\n" +
                        $"'{error}'.\n");
                    Console.Error.WriteLine(error);
                    return 1;
                }
            }

            // Reached after the service host returns, or after any command-line action completes
            // without throwing.
            return 0;
        }

        // The following is a callback which gets invoked during server certificate
        // validation. It accepts the certificate only when the platform's default
        // validation during connection establishment reported no errors.
        public static bool ValidateCertificate(
           object sender,
           System.Security.Cryptography.X509Certificates.X509Certificate cert,
           System.Security.Cryptography.X509Certificates.X509Chain chain,
           System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // The callback only reports whether the platform already found no policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Helper function to run interactively
        /// </summary>
        /// <param name="servicesToRun">Service(s) to run.</param>
        private static void RunInteractively(ServiceBase[] servicesToRun)
        {
            // Ctrl+C / Ctrl+Break handler
            var quitEvent = new ManualResetEvent(false);
            // The handler signals the wait below and cancels the default termination, so the stop
            // sequence can still run after Ctrl+C or Ctrl+Break.
            Console.CancelKeyPress += (sender, eArgs) =>
            {
                quitEvent.Set();
                eArgs.Cancel = true;
            };

            Logger.Instance.LogInfo("Starting all services...");

            List<Task> adminTasks = new List<Task>();

            // Each service starts on its own task, and those tasks are not awaited here, so the
            // prompt appears while the services may still be starting.
            foreach (var service in servicesToRun)
            {
                // Start all services
                adminTasks.Add(Task.Run(() =>
                {
                    Logger.Instance.LogInfo($"Starting service {service.GetType()}...");
                    (service as IServiceControl).StartInternal();
                    Logger.Instance.LogInfo($"Completed start for service {service.GetType()}.");
                }));
            }

            Logger.Instance.LogInfo("Initiated start for all services.");

            Console.WriteLine("Hit Ctrl+C or Ctrl+Break to stop...");

            // The console blocks here until the cancel handler sets the event.
            quitEvent.WaitOne();

            Logger.Instance.LogInfo("Stopping all services...");

            // The stop tasks are added to the same list as the start tasks, so the wait below
            // covers both. This keeps a start that is still running from being left behind.
            foreach (var service in servicesToRun)
            {
                // Stop all services
                adminTasks.Add(Task.Run(() =>
                {
                    Logger.Instance.LogInfo($"Stopping service {service.GetType()}...");
                    (service as IServiceControl).StopInternal();
                    Logger.Instance.LogInfo($"Completed stop for service {service.GetType()}.");
                }));
            }

            Logger.Instance.LogInfo("Initiated stop for all services.");
            Logger.Instance.LogInfo("Waiting for all services to stop...");

            try
            {
                // Any exception thrown by a start or stop task is discarded here, so the method
                // always reaches the exit prompt.
                Task.WaitAll(adminTasks.ToArray());
            }
            catch { }

            Console.WriteLine("Press any key to exit...");
            // The console window stays open until a key is pressed, so the log output can still be
            // read.
            Console.ReadKey(true);
        }
    }
}
