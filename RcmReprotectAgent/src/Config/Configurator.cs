/*
 * Drives the reprotect agent service through its lifecycle commands (configure, register with RCM,
 * unregister and unconfigure), plus a bulk resync-required pass, all through one singleton built
 * on the shared ConfiguratorBase. Each command holds a SingletonApp for its whole body and merges
 * the caller's request and activity IDs into the log context. It then reads the stored
 * ServiceConfigurationSettings, changes them, stops the service, writes config (and, for register
 * and unregister, agent settings) and starts the service again. Failures are logged as an agent
 * event and rethrown, except for an unconfigured service in Unconfigure. The protected overrides
 * supply the reprotect-specific modify input, modify call, Azure Stack Hub flag and SPN mapping
 * that the base class asks for.
 */
using RcmAgentCommonLib.Config;
using RcmAgentCommonLib.Config.CmdLineInputs;
using RcmAgentCommonLib.Config.SerializedContracts;
using RcmAgentCommonLib.ErrorHandling;
using RcmAgentCommonLib.LoggerInterface;
using RcmAgentCommonLib.RestApiCommon;
using RcmAgentCommonLib.Service;
using RcmAgentCommonLib.Utilities;
using RcmClientLib;
using RcmCommonUtils;
using RcmContract;
using RcmReprotectAgent.Config.CmdLineInputs;
using RcmReprotectAgent.Config.SerializedContracts;
using RcmReprotectAgent.LoggerInterface;
using RcmReprotectAgent.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClientLibHelpers;
using System.Net.Sockets;

namespace RcmReprotectAgent.Config
{
    /// <summary>
    /// Class for managing configuration of ReprotectAgent.
    /// </summary>
    public sealed class Configurator :
        ConfiguratorBase<ReprotectAgentSettings, ServiceConfigurationSettings, LogContext>
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static readonly Configurator Instance = new Configurator();

        /// <summary>
        /// Private constructor.
        /// </summary>
        Configurator() :
            base(ServiceProperties.Instance, ServiceTunables.Instance, ServiceSettings.Instance,
                 RcmReprotectAgent.LoggerInterface.Logger.Instance)
        {
        }

        #region Service State Commands

        /// <summary>
        /// <see cref="IConfigurator.Configure"/>
        /// </summary>
        public void Configure(ConfigureInput input)
        {
            // Any failure in the steps below reaches the catch, including a non-Guid ActivityId
            // rejected by Guid.Parse; the catch logs a ServiceConfigurationFailed event and
            // rethrows.
            try
            {
                // The SingletonApp is disposed when the block exits, normally or by exception, so
                // it spans validation, the stop, the write and the restart.
                using (new SingletonApp(this.LoggerInstance, this.SvcProperties))
                {
                    // Set LogContext
                    this.LoggerInstance.MergeLogContext(new LogContext
                    {
                        ClientRequestId = input.ClientRequestId,
                        ActivityId = Guid.Parse(input.ActivityId)
                    });

                    // Validate whether we are ready to configure.
                    ServiceConfigurationSettings config = this.GetConfig();
                    // Readiness is checked first, before the appliance config is loaded or the
                    // service is stopped.
                    this.ValidateServiceReadyForConfiguration(config);

                    // The appliance config is loaded from the caller-supplied location, and the
                    // two validations after it run on this loaded object before any value is
                    // copied into config.
                    ApplianceConfig applianceConfig = this.GetApplianceConfigData(input.ApplianceConfigLocation);

                    this.ValidateApplianceConfig(applianceConfig);

                    // The SPN check comes after the general appliance validation; GetSpnDetails
                    // below reads the members of FailbackAgentAuthenticationSpn directly, with no
                    // null checks.
                    this.ValidateAgentAuthenticationSpn(applianceConfig);

                    // Set required service setting values.
                    this.ConfigureSvcSettings(
                        config,
                        applianceConfig,
                        this.GetLogFolderToBeUsed(input.LogFolderRoot),
                        this.GetReplicationStateRootFolderToBeUsed(input.LogFolderRoot));

                    // Stop the service before update as config cannot be updated when service is running.
                    ServiceControllerHelper.StopService(this.SvcProperties.ServiceName);

                    // The whole settings object is logged through its string form before it is
                    // written.
                    this.LoggerInstance.LogInfo($@"Updating '{this.SvcProperties.ConfigFilePath}' with config settings '{config}'.");
                    // This write happens while the service is stopped; if it throws, the start
                    // call below is skipped and the service stays stopped, because the catch only
                    // logs and rethrows.
                    this.UpdateConfig(config);

                    // Start the service.
                    ServiceControllerHelper.StartService(this.SvcProperties.ServiceName);

                    // The success event is logged only after the restart call returns.
                    this.LoggerInstance.LogEvent(RcmAgentEvent.ServiceConfigured());
                }
            }
            catch (Exception exception)
            {
                // Records the exception's type name and message in a failure event before the
                // exception leaves Configure.
                this.LoggerInstance.LogEvent(
                    RcmAgentEvent.ServiceConfigurationFailed(
                        exception.GetType().ToString(),
                        RcmExceptionHelpers.GetMessage(exception)));

                // Rethrow to retain call stack.
                throw;
            }
        }

        /// <summary>
        /// <see cref="IConfigurator.Register"/> 
        /// </summary>
        public void Register(RegisterInput input)
        {
            // Register needs a configured service; it saves the RCM URL, registers the agent with
            // RCM (or modifies it), fetches settings from RCM, then persists both and restarts the
            // service, and any exception is logged as a ServiceRegisterationFailed event and
            // rethrown.
            try
            {
                using (new SingletonApp(this.LoggerInstance, this.SvcProperties))
                {
                    // Set LogContext
                    this.LoggerInstance.MergeLogContext(new LogContext
                    {
                        ClientRequestId = input.ClientRequestId,
                        ActivityId = Guid.Parse(input.ActivityId)
                    });

                    // Validate is required data is congfigured.
                    ServiceConfigurationSettings config = this.GetConfig();
                    // Unlike Configure, this needs configuration to have already happened; the URI
                    // is then checked against this config before it is stored.
                    this.ValidateServiceReadyForPostConfiguration(config);

                    // Validate Network
                    ValidateRcmServiceUri(config, input.RcmServiceUri);

                    // Store configurations required to connect RCM.
                    config.RcmServiceUrl = input.RcmServiceUri;

                    this.LoggerInstance.LogInfo($@"Updating '{this.SvcProperties.ConfigFilePath}' with config settings '{config}'.");
                    // The URL is saved before any RCM call, so it stays in config even if
                    // registration below fails; Unregister still proceeds in that case because a
                    // non-blank RcmServiceUrl is enough to pass its registered check.
                    this.UpdateConfig(config);

                    // Tell RCM about this service and get replication settings.
                    // If actual url is different from the one set in config, RCM client CANNOT be used.
                    this.LoggerInstance.LogInfo(
                        $"Registering '{this.SvcProperties.ServiceName}' service details with RCM at '{input.RcmServiceUri}'.");
                    // Credentials are built for the URI from the input, which is the same value
                    // just saved into config.
                    RcmCreds rcmCreds = this.GetRcmCreds(input.RcmServiceUri);
                    // This inner try catches only an RcmException whose error code is
                    // ApplianceComponentAlreadyRegistered; any other error falls through to the
                    // outer catch.
                    try
                    {
                        // Registration sends the machine identifier as Id, the service's naming,
                        // version and install properties, eight supported job names and the
                        // PrivateLink feature. The same job and feature lists are written out
                        // again in the modify fallback below and in GetModifyAgentInput, so each
                        // path reports its own copy. Every RCM call in this class attaches the
                        // same two headers, machine ID and component name.
                        this.CallRegisterApi(
                            nameof(RcmAgentApiClient.RegisterReprotectAgent),
                            rcmCreds,
                            new RegisterReprotectAgentInput
                            {
                                Id = config.MachineIdentifier,
                                FriendlyName = this.SvcProperties.AgentFriendlyName,
                                AgentVersion = this.SvcProperties.ServiceVersion,
                                InstallationLocation = this.SvcProperties.InstallLocation,
                                ServiceName = this.SvcProperties.ServiceName,
                                ServiceDisplayName = this.SvcProperties.ServiceDisplayName,
                                SupportedJobs = new List<string>
                                {
                                    "ReprotectAgentPrepareForSync",
                                    "ReprotectAgentPrepareForReprotect",
                                    "ReprotectAgentVerifyLatestSettingsConsumed",
                                    "ReprotectAgentDisableProtectionConfirmActionsDisabled",
                                    "ReprotectAgentFinalCycleConfirmBookmarkIdReceived",
                                    "ReprotectAgentFinalCycleConfirmBookmarkDetailsReceived",
                                    "ReprotectAgentCommitFinalCycleConfirmActionsDisabled",
                                    "ReprotectAgentCancelFinalCycleConfirmActionsResumed"
                                },
                                SupportedFeatures = new List<string>
                                {
                                    "PrivateLink"
                                }                              
                            },
                            new ClientOperationContext
                            {
                                ActivityId = input.ActivityId,
                                ClientRequestId = input.ClientRequestId,
                                UserHeaders = new Dictionary<string, string>
                                {
                                    {
                                        "x-ms-agent-machine-id", config.MachineIdentifier
                                    },
                                    {
                                        "x-ms-agent-component-id", this.SvcProperties.ComponentName
                                    }
                                }
                            });

                        this.LoggerInstance.LogInfo(
                            $"'{this.SvcProperties.ServiceName}' registered with RCM at '{input.RcmServiceUri}'.");
                    }
                    catch (RcmException exception) when (exception.ErrorCode == "ApplianceComponentAlreadyRegistered")
                    {
                        // This can happen if registration succeeded but call to get settings
                        // failed. Call modify instead.
                        this.LoggerInstance.LogInfo(
                            $"'{this.SvcProperties.ServiceName}' is already registered with RCM. Calling Modify API.");

                        // The modify fallback sends the same Id, friendly name, version, jobs and
                        // feature, but not the installation location, service name or display
                        // name, which only the register input carries.
                        RcmAgentApiClient.ModifyReprotectAgent(
                            rcmCreds,
                            new ModifyReprotectAgentInput
                            {
                                Id = config.MachineIdentifier,
                                FriendlyName = this.SvcProperties.AgentFriendlyName,
                                AgentVersion = this.SvcProperties.ServiceVersion,
                                SupportedJobs = new List<string>
                                {
                                    "ReprotectAgentPrepareForSync",
                                    "ReprotectAgentPrepareForReprotect",
                                    "ReprotectAgentVerifyLatestSettingsConsumed",
                                    "ReprotectAgentDisableProtectionConfirmActionsDisabled",
                                    "ReprotectAgentFinalCycleConfirmBookmarkIdReceived",
                                    "ReprotectAgentFinalCycleConfirmBookmarkDetailsReceived",
                                    "ReprotectAgentCommitFinalCycleConfirmActionsDisabled",
                                    "ReprotectAgentCancelFinalCycleConfirmActionsResumed"
                                },
                                SupportedFeatures = new List<string>
                                {
                                    "PrivateLink"
                                }                             
                            },
                            new ClientOperationContext
                            {
                                ActivityId = input.ActivityId,
                                ClientRequestId = input.ClientRequestId,
                                UserHeaders = new Dictionary<string, string>
                                {
                                    {
                                        "x-ms-agent-machine-id", config.MachineIdentifier
                                    },
                                    {
                                        "x-ms-agent-component-id", this.SvcProperties.ComponentName
                                    }
                                }
                            });

                        this.LoggerInstance.LogInfo(
                            $"'{this.SvcProperties.ServiceName}' registration updated with RCM at '{input.RcmServiceUri}'.");
                    }

                    // Get settings and instrumentation key
                    this.LoggerInstance.LogInfo("Fetching replication settings and instrumentation key from RCM.");
                    // This runs after either registration path; its result supplies the four
                    // config values set below and is itself stored as the agent settings.
                    ReprotectAgentSettings settings = RcmAgentApiClient.GetReprotectAgentSettings(
                        rcmCreds,
                        new GetReprotectAgentSettingsInput(),
                        new ClientOperationContext
                        {
                            ActivityId = input.ActivityId,
                            ClientRequestId = input.ClientRequestId,
                            UserHeaders = new Dictionary<string, string>
                            {
                                {
                                    "x-ms-agent-machine-id", config.MachineIdentifier
                                },
                                {
                                    "x-ms-agent-component-id", this.SvcProperties.ComponentName
                                }
                            }
                        });

                    this.LoggerInstance.LogInfo("Fetched settings and instrumentation key from RCM successfully.");
                    // The instrumentation key and the private endpoint and event hub flags are
                    // copied from the fetched settings; IsRegistered is set only here, after the
                    // settings have been fetched.
                    config.AppInsightsInstrumentationKey = settings.ApplicationInsightsInstrumentationKey;
                    config.IsRegistered = true;
                    config.IsPrivateEndpointEnabled = settings.IsPrivateEndpointEnabled;
                    config.SupportEventHubMessaging = settings.SupportEventHubMessaging;

                    // The service is stopped only after all RCM calls, so it keeps running through
                    // the network work and is down just for the two file writes.
                    ServiceControllerHelper.StopService(this.SvcProperties.ServiceName);

                    this.LoggerInstance.LogInfo($@"Updating '{this.SvcProperties.ConfigFilePath}' with config settings '{config}'.");
                    // Agent settings are written before the config file, with
                    // saveWithoutEncryption set to true.
                    this.SvcSettingsWriter.UpdateAgentSettings(
                        settings,
                        saveWithoutEncryption: true);
                    // If either write throws, the restart below is skipped and the service is left
                    // stopped.
                    this.UpdateConfig(config);
                    ServiceControllerHelper.StartService(this.SvcProperties.ServiceName);

                    // The registered event is logged only after the service has been started
                    // again.
                    this.LoggerInstance.LogEvent(RcmAgentEvent.ServiceRegistered());
                }
            }
            catch (Exception exception)
            {
                this.LoggerInstance.LogEvent(
                    RcmAgentEvent.ServiceRegisterationFailed(
                        exception.GetType().ToString(),
                        RcmExceptionHelpers.GetMessage(exception)));

                // Rethrow to retain call stack.
                throw;
            }
        }

        /// <summary>
        /// <see cref="IConfigurator.Unregister"/>
        /// </summary>
        public void Unregister(UnregisterInput input)
        {
            // Unregister returns early with a warning and no event when the service is not
            // installed, not configured or not registered. Otherwise it unregisters with RCM at
            // the stored URL, clears the RCM fields, resets the agent settings and restarts the
            // service.
            try
            {
                using (new SingletonApp(this.LoggerInstance, this.SvcProperties))
                {
                    // Set LogContext
                    this.LoggerInstance.MergeLogContext(new LogContext
                    {
                        ClientRequestId = input.ClientRequestId,
                        ActivityId = Guid.Parse(input.ActivityId)
                    });

                    // Check if service is installed.
                    ServiceConfigurationSettings config = this.GetConfig();
                    // A missing service ends the command without an exception, so the outer catch
                    // and its failure event are not reached.
                    if (!ServiceControllerHelper.IsServiceInstalled(this.SvcProperties.ServiceName))
                    {
                        this.LoggerInstance.LogWarning($"Service '{this.SvcProperties.ServiceName}' is not installed.");
                        return;
                    }

                    // Check if service is configured.
                    if (!config.IsConfigured)
                    {
                        // Not being configured also returns normally, before any RCM call or file
                        // write.
                        this.LoggerInstance.LogWarning(
                            $"Service '{this.SvcProperties.ServiceName}' is not configured.");
                        return;
                    }

                    // Check if service is registered.
                    if (!config.IsRegistered && string.IsNullOrWhiteSpace(config.RcmServiceUrl))
                    {
                        this.LoggerInstance.LogWarning($"Service '{this.SvcProperties.ServiceName}' is not registered.");
                        return;
                    }

                    // Execution reaches this point when IsRegistered is true or a non-blank
                    // RcmServiceUrl is stored; for example, a Register that saved the URL but
                    // failed before setting IsRegistered is still unregistered here.
                    this.LoggerInstance.LogInfo(
                        $"Unregistering '{this.SvcProperties.ServiceName}' service details with RCM at '{config.RcmServiceUrl}'.");
                    // The stored URL builds the credentials, and the machine identifier names the
                    // agent to remove as well as filling the header.
                    RcmAgentApiClient.UnregisterReprotectAgent(
                        this.GetRcmCreds(config.RcmServiceUrl),
                        config.MachineIdentifier,
                        new ClientOperationContext
                        {
                            ActivityId = input.ActivityId,
                            ClientRequestId = input.ClientRequestId,
                            UserHeaders = new Dictionary<string, string>
                            {
                                {
                                    "x-ms-agent-machine-id", config.MachineIdentifier
                                },
                                {
                                    "x-ms-agent-component-id", this.SvcProperties.ComponentName
                                }
                            }
                        });
                    this.LoggerInstance.LogInfo(
                        $"'{this.SvcProperties.ServiceName}' unregistered with RCM at '{config.RcmServiceUrl}'.");

                    // Wipe-off RCM specific configurations.
                    config.RcmServiceUrl = string.Empty;
                    // With IsRegistered false and the URL empty, the registered check above
                    // returns early on any repeat call.
                    config.IsRegistered = false;

                    ServiceControllerHelper.StopService(this.SvcProperties.ServiceName);

                    this.LoggerInstance.LogInfo($@"Updating '{this.SvcProperties.ConfigFilePath}' with config settings '{config}'.");
                    // Replaces the stored agent settings with a default-constructed
                    // ReprotectAgentSettings, so the settings fetched at registration do not
                    // survive.
                    this.SvcSettingsWriter.UpdateAgentSettings(
                        new ReprotectAgentSettings(),
                        saveWithoutEncryption: true);
                    // As in Register, a throw from either write skips the restart.
                    this.UpdateConfig(config);
                    ServiceControllerHelper.StartService(this.SvcProperties.ServiceName);

                    // The unregistered event is logged only after the restart call returns.
                    this.LoggerInstance.LogEvent(RcmAgentEvent.ServiceUnregistered());
                }
            }
            catch (Exception exception)
            {
                this.LoggerInstance.LogEvent(
                    RcmAgentEvent.ServiceUnregisterationFailed(
                        exception.GetType().ToString(),
                        RcmExceptionHelpers.GetMessage(exception)));

                // Rethrow to retain call stack.
                throw;
            }
        }

        /// <summary>
        /// <see cref="IConfigurator.Unconfigure"/>
        /// </summary>
        public void Unconfigure(UnconfigureInput input)
        {
            // Unconfigure resets config to defaults. An RcmAgentException with
            // ServiceNotConfigured raised inside the block is downgraded to a warning and not
            // rethrown; every other exception is logged as a failure event and rethrown.
            try
            {
                using (new SingletonApp(this.LoggerInstance, this.SvcProperties))
                {
                    // Set LogContext
                    this.LoggerInstance.MergeLogContext(new LogContext
                    {
                        ClientRequestId = input.ClientRequestId,
                        ActivityId = Guid.Parse(input.ActivityId)
                    });

                    // Validate whether we are ready to unconfigure.
                    ServiceConfigurationSettings config = this.GetConfig();
                    // Readiness is checked against the stored config before it is discarded below.
                    this.ValidateServiceReadyForUnconfiguration(config);

                    // Overwrite existing configuration with default values 
                    // so that current configuration is wiped off.
                    config = new ServiceConfigurationSettings();

                    // Stop the service before update as config cannot be updated when service is running.
                    ServiceControllerHelper.StopService(this.SvcProperties.ServiceName);

                    // The defaults replace every stored field, including the machine identifier
                    // and the registration fields, with whatever a new
                    // ServiceConfigurationSettings holds.
                    this.LoggerInstance.LogInfo($@"Updating '{this.SvcProperties.ConfigFilePath}' with config settings '{config}'.");
                    this.UpdateConfig(config);

                    // Start the service.
                    ServiceControllerHelper.StartService(this.SvcProperties.ServiceName);

                    this.LoggerInstance.LogEvent(RcmAgentEvent.ServiceUnconfigured());
                }
            }
            catch (RcmAgentException exception) when (exception.ErrorCode == ErrorCode.ServiceNotConfigured)
            {
                // No failure event and no rethrow here, so unconfiguring an unconfigured service
                // ends as a no-op.
                this.LoggerInstance.LogWarning($"Service '{this.SvcProperties.ServiceName}' is not configured.");
            }
            catch (Exception exception)
            {
                this.LoggerInstance.LogEvent(
                    RcmAgentEvent.ServiceUnconfigurationFailed(
                        exception.GetType().ToString(),
                        RcmExceptionHelpers.GetMessage(exception)));

                // Rethrow to retain call stack.
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Issues SetResyncRequired calls on site recovery for failback against all the replication pairs which are protected.
        /// </summary>
        /// Calling the method SetResyncRequiredForAllReplications is not best solution to this AAD issue.
        /// How this will affect:
        /// 1. All the IRs(for both windows reprotect and linux failback reprotect) for the source appliance will be removed.
        /// 2. All the cluster moves will pause and will be triggered later.
        /// 3. All the retention log files will be removed. So customers will lose the option to rollback to an older state.
        public void SetResyncRequiredForAllReplications()
        {
            // Unlike the four commands, this method has no try/catch of its own. Errors before the
            // loop, such as fetching settings or building credentials, propagate to the caller,
            // while each RCM call inside the loop is retried and logged instead.
            using (new SingletonApp(this.LoggerInstance, this.SvcProperties))
            {
                // Fresh IDs are generated here because this call has no caller input to take them
                // from; activityId must stay a Guid string, since it is parsed just below and a
                // non-Guid value would throw before any work is done.
                string clientRequestId = Guid.NewGuid().ToString();
                string activityId = Guid.NewGuid().ToString();
                // Only the request ID gets the suffix, giving a GUID followed by
                // /resyncduetoAadIssue; the activity ID stays a bare GUID.
                clientRequestId += "/resyncduetoAadIssue";

                this.LoggerInstance.MergeLogContext(new LogContext
                {
                    ClientRequestId = clientRequestId,
                    ActivityId = Guid.Parse(activityId)
                });

                // The ReplicationSettings map of the fetched settings, keyed by source machine ID,
                // drives the loop below.
                ReprotectAgentSettings settings = ServiceSettings.Instance.FetchReprotectAgentSettingsFromRcmForAllMachines();
                ServiceConfigurationSettings config = this.GetConfig();
                // The parameterless overload is used here, unlike Register and Unregister, which
                // pass a URI explicitly.
                RcmCreds rcmCreds = this.GetRcmCreds();

                this.LoggerInstance.LogInfo(
                    "Setting resync required for all the replications that are in protected state.\n");

                foreach (KeyValuePair<string, ReprotectAgentReplicationPairSettings> kvp in settings.ReplicationSettings)
                {
                    string sourceMachineId = kvp.Key;
                    ReprotectAgentReplicationPairSettings pairSettings = kvp.Value;

                    // Actions are filtered in order. A blank DiskId is logged and skipped, a disk
                    // with no message context is skipped silently, an unparseable action type is
                    // logged and skipped, and any type other than DrainLogs is skipped.
                    foreach (RcmReplicationPairAction actions in pairSettings.RcmReplicationPairActions)
                    {
                        string diskId = actions.DiskId;

                        if (string.IsNullOrWhiteSpace(diskId))
                        {
                            this.LoggerInstance.LogError(
                                $"The DiskId is null or empty for Machine: {sourceMachineId}.");
                            continue;
                        }

                        // The disk's message context becomes ReplicationContext in the RCM call,
                        // so disks without one are never sent.
                        if (!pairSettings.ReplicationPairMessageContexts.ContainsKey(diskId))
                        {
                            continue;
                        }

                        // Parsing ignores case, so an ActionType of drainlogs or DRAINLOGS both
                        // match DrainLogs.
                        if (!Enum.TryParse(actions.ActionType, true, out RcmActionEnum.ReprotectAgentReplicationActionType replicationActionType))
                        {
                            this.LoggerInstance.LogError(
                                $"Unknown Replication Action Type: {actions.ActionType} found!!!");                         
                            continue;
                        }

                        if (replicationActionType != RcmActionEnum.ReprotectAgentReplicationActionType.DrainLogs)
                        {
                            continue;
                        }
                        
                        // The DrainLogs payload supplies the pair and session IDs sent to RCM; a
                        // deserialization failure here is outside the retry try, so it ends the
                        // whole method.
                        ReprotectAgentDrainLogSettings drainLogSettings = RcmDataContractUtils.JsonDeserialize<ReprotectAgentDrainLogSettings>(actions.InputPayload);

                        // Each disk gets up to three attempts with no delay between them. For
                        // example, fail, fail, succeed leaves retryCount at 2 with endLoop true,
                        // while three failures leave retryCount at 3 and the loop moves on to the
                        // next disk.
                        var maxRetryCount = 3;
                        var retryCount = 0;
                        var endLoop = false;
                        do
                        {
                            try
                            {
                                // Every disk is sent the fixed error code
                                // ResyncRequiredUnknownReason, no user action and the current UTC
                                // time.
                                RcmAgentApiClient.AzureToOnPremSetResyncRequired(
                                    rcmCreds,
                                    new AzureToOnPremSetResyncRequiredInput
                                    {
                                        ReplicationContext =
                                            pairSettings.ReplicationPairMessageContexts[diskId],
                                        ReplicationPairId = drainLogSettings.ReplicationPairId,
                                        ReplicationSessionId = drainLogSettings.ReplicationSessionId,
                                        ErrorCode = "ResyncRequiredUnknownReason",
                                        IsUserActionRequired = false,
                                        DetectionTimeUtc = DateTime.UtcNow,
                                        MessageParams = null
                                    },
                                    new ClientOperationContext
                                    {
                                        ActivityId = activityId,
                                        ClientRequestId = clientRequestId,
                                        UserHeaders = new Dictionary<string, string>
                                        {
                                            {
                                                "x-ms-agent-machine-id", config.MachineIdentifier
                                            },
                                            {
                                                "x-ms-agent-component-id", this.SvcProperties.ComponentName
                                            }
                                        }
                                    });
                                // endLoop is set only after the call returns, so both the success
                                // log and the loop exit depend on RCM accepting the request.
                                endLoop = true;
                                this.LoggerInstance.LogInfo(
                                    $"Set resync required succeeded for MachineId: '{sourceMachineId}', DiskId: '{diskId}'.");
                            }
                            catch (Exception exception)
                            {
                                retryCount++;

                                // Only the final failed attempt is logged, with its exception; the
                                // first two failures leave no log entry.
                                if (retryCount == maxRetryCount)
                                {
                                    this.LoggerInstance.LogException(
                                        exception,
                                        $"Set resync required failed for MachineId: '{sourceMachineId}', DiskId: '{diskId}'.");
                                }
                            }
                        } while (!endLoop && retryCount < maxRetryCount);
                    }
                }

                this.LoggerInstance.LogInfo(
                    $"\nResync marked for all the replications that were in protected state.");
            }
        }

        /// <summary>
        /// Builds a deletion folder on the same drive root as the replication state folder, one
        /// level each for source machine, disk and container; it only computes the path and creates
        /// nothing.
        /// </summary>
        public string GetFolderForStoringFilesToDelete(
            string sourceMachineId,
            string sourceDiskId,
            string containerId)
        {
            // For example, a state root of D:\Data\State with ServiceName Svc, machine m1, disk d1
            // and container c1 gives D:\Svc\FilesForDeletion\m1\d1\c1.
            string rootDrive = Path.GetPathRoot(this.GetReplicationStateRootFolderPath());
            return Path.Combine(
                rootDrive,
                this.SvcProperties.ServiceName,
                "FilesForDeletion",
                sourceMachineId,
                sourceDiskId,
                containerId);
        }

        #region Base class overrides

        /// <summary>
        /// <see cref="ConfiguratorBase.GetModifyAgentInput"/>
        /// </summary>
        protected sealed override ModifyAgentInputBase GetModifyAgentInput()
        {
            // Gives the base class the modify payload: the machine identifier from the stored
            // config plus the same eight job names and PrivateLink feature that Register sends.
            return new ModifyReprotectAgentInput
            {
                Id = this.GetConfig().MachineIdentifier,
                FriendlyName = this.SvcProperties.AgentFriendlyName,
                AgentVersion = this.SvcProperties.ServiceVersion,
                SupportedJobs = new List<string> 
                {                          
                    "ReprotectAgentPrepareForSync",
                    "ReprotectAgentPrepareForReprotect",
                    "ReprotectAgentVerifyLatestSettingsConsumed",
                    "ReprotectAgentDisableProtectionConfirmActionsDisabled",
                    "ReprotectAgentFinalCycleConfirmBookmarkIdReceived",
                    "ReprotectAgentFinalCycleConfirmBookmarkDetailsReceived",
                    "ReprotectAgentCommitFinalCycleConfirmActionsDisabled",
                    "ReprotectAgentCancelFinalCycleConfirmActionsResumed"
                },
                SupportedFeatures = new List<string>
                {
                    "PrivateLink"
                }              
            };
        }

        /// <summary>
        /// <see cref="ConfiguratorBase.CallModifyApi"/>
        /// </summary>
        protected sealed override void CallModifyApi(
            ModifyAgentInputBase modifyAgentInput,
            string activityId,
            string clientRequestId)
        {
            // Uses the parameterless GetRcmCreds, as the resync pass does.
            RcmCreds rcmCreds = this.GetRcmCreds();
            // The base-typed input is cast with as; GetModifyAgentInput above returns this type.
            var input = modifyAgentInput as ModifyReprotectAgentInput;
            // The config is read again for the machine ID header, and the activity and request IDs
            // come from the caller's arguments.
            RcmAgentApiClient.ModifyReprotectAgent(
                rcmCreds,
                input,
                new ClientOperationContext
                {
                    ActivityId = activityId,
                    ClientRequestId = clientRequestId,
                    UserHeaders = new Dictionary<string, string>
                    {
                        {
                            "x-ms-agent-machine-id", this.GetConfig().MachineIdentifier
                        },
                        {
                            "x-ms-agent-component-id", this.SvcProperties.ComponentName
                        }
                    }
                });
        }

        /// <summary>
        /// <see cref="ConfiguratorBase.ConfigureSvcSettingsInternal"/>
        /// </summary>
        protected sealed override void ConfigureSvcSettingsInternal(
            ServiceConfigurationSettings svcConfig,
            ApplianceConfig applianceConfig,
            string logFolderPath)
        {
            // IsAzureStackHub becomes true only when the appliance config, its SourceSiteDetails
            // and their ArmEndpoint are all non-null; every other case, including a null
            // applianceConfig, sets it to false.
            if (applianceConfig != null)
            {
                if (applianceConfig.SourceSiteDetails?.ArmEndpoint != null)
                {
                    svcConfig.IsAzureStackHub = true;
                    // The early return keeps the false assignment below from overwriting the true
                    // just set.
                    return;
                }
            }

            svcConfig.IsAzureStackHub = false;
        }

        /// <summary>
        /// Empty override: the reprotect agent adds no step after re-registration.
        /// </summary>
        protected sealed override void OnReregisterPostAction(ModifyAgentInputBase modifyAgentInput)
        {
            // No need to do anything for ReprotectAgent.     
        }

        /// <summary>
        /// Maps the appliance's FailbackAgentAuthenticationSpn onto an SpnIdentity field for field;
        /// applianceConfig and that property must be non-null, or the member access throws
        /// NullReferenceException.
        /// </summary>
        protected override SpnIdentity GetSpnDetails(ApplianceConfig applianceConfig)
        {
            var spn = new SpnIdentity
            {
                AadAuthority = applianceConfig.FailbackAgentAuthenticationSpn.AadAuthority,
                Audience = applianceConfig.FailbackAgentAuthenticationSpn.Audience,
                ApplicationId = applianceConfig.FailbackAgentAuthenticationSpn.ApplicationId,
                CertificateThumbprint = applianceConfig.FailbackAgentAuthenticationSpn.CertificateThumbprint,
                TenantId = applianceConfig.FailbackAgentAuthenticationSpn.TenantId,
                ObjectId = applianceConfig.FailbackAgentAuthenticationSpn.ObjectId
            };

            return spn;
        }

        #endregion
    }
}
