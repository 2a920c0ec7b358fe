using LoggerInterface;
using RcmContract;
using RcmAgentCommonLib.Service;
using RcmReprotectAgent.LoggerInterface;
using System.Collections.Generic;
using System;
using RcmAgentCommonLib.LoggerInterface;
using RcmAgentCommonLib.Utilities;
using System.IO;
using System.Threading;
using RcmAgentCommonLib.Utilities.ProcessMgmt;
using RcmCommonUtils;
using System.Linq;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.Config.SerializedContracts;
using RcmReprotectAgent.Utilities;

namespace RcmReprotectAgent.Service
{
    /// <summary>
    /// Class responsible for handling the Sync job sent down from the RCM service.
    /// </summary>
    /// <remarks>
    /// This class needs to be thread-safe.
    /// This class should not re-throw any exception. (This simplifies
    /// error handling by the caller)
    /// </remarks>
    public sealed class SyncActionHandler : RcmProcessBasedAgentTask<ServiceConfigurationSettings, ReprotectAgentSettings, LogContext>, IRcmActionExecution<ReprotectAgentSettings>
    {
        /// <summary>
        /// Lock object to synchronize read/write access to agent settings
        /// </summary>
        private readonly object agentSettingsLockObject = new object();

        /// <summary>
        /// The client request id to be used by the action handler.
        /// </summary>
        private readonly string clientRequestId = Guid.NewGuid().ToString();

        /// <summary>
        /// Initializes a new instance of the <see cref="SyncActionHandler"/> class.
        /// </summary>
        /// <param name="rcmAction">The rcm action received from RCM service</param>
        /// <param name="agentSettings">The agent settings</param>
        public SyncActionHandler(
            RcmActionSignature rcmAction,
            ReprotectAgentSettings agentSettings)
            : base(
            ServiceTunables.Instance,
            new RcmAgentTaskLogContext(),
            RcmReprotectAgent.LoggerInterface.Logger.Instance,
            ProcessCollectionSingleton.Instance)
        {
            // Settings are not read here; the payload file is first built in PrepareInputs.
            this.RcmActionSignature = rcmAction;
            RefreshedAgentSettings = agentSettings;
            ReplicationStateRootFolderPath = Configurator.Instance.GetReplicationStateRootFolderPath();
        }

        /// <summary>
        /// Gets a value indicating whether settings refresh is requested
        /// </summary>
        public bool IsSettingsRefreshRequested
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the type of the agent task
        /// </summary>
        public override sealed string TaskType
        {
            get
            {
                return this.RcmActionSignature.ActionName;
            }
        }

        /// <summary>
        /// Gets the unique identifier of the sync task
        /// </summary>
        public override string Identifier
        {
            get
            {
                return this.RcmActionSignature.ToString();
            }
        }

        /// <summary>
        /// Gets the ClientRequestId to use for action handler level tracing.
        /// </summary>
        protected override string ClientRequestId
        {
            get
            {
                return clientRequestId;
            }
        }

        /// <summary>
        /// Gets the activity id to be used while logging into service logs for this agent task
        /// </summary>
        protected sealed override string ActivityId
        {
            get
            {
                return @"A5DE6BAE-522F-4C39-9624-119C56898CCE";
            }
        }

        /// <summary>
        /// Gets the activity id to be used for inter-service communication for this agent task
        /// </summary>
        protected sealed override string ServiceActivityId
        {
            get
            {
                return this.ActivityId;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the work for current sync action is completed or not.
        /// </summary>
        protected sealed override bool IsWorkCompletedInternal
        {
            get
            {
                // This execution of this handler is controlled by the total instances of this
                // handler running at the same time on the machine. If this counter goes above
                // the permissable limit of allowed simultaneous executions, then those
                // executions are not started. So this action
                // handler can never complete as long as the RP service is running on-prem
                return false;
            }
        }

        /// <summary>
        /// Gets the moniker for the process (to be shown in performance counters)
        /// </summary>
        protected sealed override string ProcessIdentifier
        {
            get
            {
                // The action id also names the settings file, so each action has its own file.
                return this.RcmActionSignature.Id;
            }
        }

        /// <summary>
        /// Gets the fully qualified path of the executable to run
        /// </summary>
        protected sealed override string ExecutablePath
        {
            get
            {
                return ServiceProperties.Instance.SyncActionHandlerExecutablePath;
            }
        }

        /// <summary>
        /// Gets the command line args to the process as a part of its execution
        /// </summary>
        protected sealed override string CmdLineArguments
        {
            get
            {
                // The payload is written to a file to mitigate the command line length limit
                return @"onpremtarget " + this.RcmActionSignature.SourceMachineId
                    + " " + this.RcmActionSignature.DiskId
                    + " " + @"""" + ActionSettingsFilePath + @"""";
            }
        }

        /// <summary>
        /// Gets the key-value pairs to send as msg params
        /// </summary>
        protected sealed override string JsonSerializedMsgParams
        {
            get
            {
                var messageParams = new Dictionary<string, string>()
                {
                    { "SourceMachineId", this.RcmActionSignature.SourceMachineId },
                    { "DiskId", this.RcmActionSignature.DiskId }
                };
                return messageParams.JsonSerialize<Dictionary<string, string>>();
            }
        }

        private string ActionSettingsFolder
        {
            get
            {
                // Assumes AgentSettingsFolderPath ends with a separator, because the subfolder
                // name is appended directly.
                return ServiceProperties.Instance.AgentSettingsFolderPath +
                    @"replicationsettings" + System.IO.Path.DirectorySeparatorChar;
            }
        }

        private string ActionSettingsFilePath
        {
            get
            {
                // The action id is sanitized so characters not allowed in file names cannot break
                // the path.
                return this.ActionSettingsFolder
                    + RcmCommonUtils.PathUtils
                    .SanitizedFileName(
                        this.RcmActionSignature.Id)
                    + ".json";
            }
        }

        /// <summary>
        /// Gets the core replication pair information as given to this object by core
        /// replication pair task (RPTask)
        /// </summary>
        private RcmActionSignature RcmActionSignature
        {
            get;
        }

        /// <summary>
        /// Gets or sets the refreshed agent settings
        /// </summary>
        private ReprotectAgentSettings RefreshedAgentSettings { get; set; }

        private string SessionTrackingDetails
        {
            get;
            set;
        }

        private string SerializedPayloadSentToDataProtection
        {
            get;
            set;
        }

        private string ReplicationStateRootFolderPath
        {
            get;
        }
        /// <summary>
        /// Refreshes the settings and rewrites the payload file used by the next
        /// process invocation.
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <remarks>
        /// The settings are not immediately refreshed here because there are some places where considerable
        /// processing is being done. It would not be ideal to do extensive processing here and wait for the
        /// settings to take effect. We would rather present a consistent state of config parameters for the
        /// copier process to process, and move on. Hence the copier will pick up these refreshed settings on
        /// next invocation.
        /// </remarks>
        public void RefreshSettings(ReprotectAgentSettings settings)
        {
            // Unlike the health handler, this one rewrites the payload file right away; the
            // running process reads it only on its next start.
            lock (agentSettingsLockObject)
            {
                RefreshedAgentSettings = settings;
            }
            
            // We overwrite the file with settings so that at next process invocation
            // it will use the refreshed settings for the payload
            InitializeActionHandlerPayload();
        }

        public string GetSettingsChangeTrackingIdInUse()
        {
            string settingsChangeTrackingId = string.Empty;
            if(!string.IsNullOrWhiteSpace(this.SessionTrackingDetails))
            {
                var sessionTrackingDetailsInUse = this.SessionTrackingDetails.JsonDeserialize<SessionTrackingDetails>();
                settingsChangeTrackingId = sessionTrackingDetailsInUse.SessionDetails[this.RcmActionSignature.SourceMachineId].ChangeTrackingId;
            }
            
            return settingsChangeTrackingId;
        }
        /// <summary>
        /// Prepares the inputs for executing command line process.
        /// </summary>
        protected sealed override void PrepareInputs()
        {
            // The marker is cleared only when the process is about to start, not on a settings refresh.
            lock (agentSettingsLockObject)
            {
                ResetResyncRequired();
            }

            InitializeActionHandlerPayload();
        }

        /// <summary>
        /// Set the log context for this object
        /// </summary>
        protected sealed override void MergeLogContext()
        {
            RcmReprotectAgent.LoggerInterface.Logger.Instance.MergeLogContext(
                new LogContext()
                {
                    AgentMachineId = this.RcmActionSignature.SourceMachineId,
                    DiskId = this.RcmActionSignature.DiskId
                });
        }

        /// <summary>
        /// Check whether the sync task is ready to run or not
        /// </summary>
        /// <returns>Returns true if the sync task is ready to run, false otherwise.</returns>
        protected sealed override bool IsReadyToRun()
        {
            return true;
        }

        /// <summary>
        /// Abstraction method to perform the action specific cleanup on handler completion
        /// </summary>
        protected sealed override void ActionSpecificCleanup()
        {
            // Removes the per-action payload so a finished action leaves no stale settings file
            // behind.
            if (File.Exists(ActionSettingsFilePath))
            {
                File.Delete(ActionSettingsFilePath);
            }
        }

        /// <summary>
        /// Deletes the disk's resync-required marker; it runs before each start of the sync
        /// process, so a marker left by an earlier run is cleared.
        /// </summary>
        private void ResetResyncRequired()
        {
            var resyncRequiredFilePath = ReplicationStatePathUtils.GetResyncRequiredFilePath(
                this.RcmActionSignature.SourceMachineId,
                this.RcmActionSignature.DiskId,
                ReplicationStateRootFolderPath,
                RefreshedAgentSettings.ReplicationSettings[this.RcmActionSignature.SourceMachineId].ReplicationPairsProperties[this.RcmActionSignature.DiskId].ReplicationStateSubFolderPath);
            if (File.Exists(resyncRequiredFilePath))
            {
                File.Delete(resyncRequiredFilePath);
            }
        }

        private void InitializeActionHandlerPayload()
        {
            string serializedPayloadForDataProtection;
            var isUpdateRequired = false;

            // We only map the settings for the action for this particular disk
            lock (agentSettingsLockObject)
            {
                var refreshedSettings = RefreshedAgentSettings;
                var allPairsSettings = refreshedSettings.ReplicationSettings[this.RcmActionSignature.SourceMachineId];
                var protectedMachineTelemetrySettings = refreshedSettings.ComponentTelemetrySettings.TelemetrySettings[this.RcmActionSignature.SourceMachineId];

                // Select syncaction to send only the current diskId action
                var currentAction = allPairsSettings.RcmReplicationPairActions.Single(
                    action => action.DiskId == this.RcmActionSignature.DiskId && action.ActionType == "ReprotectSync");

                var messageContextForCurrentPair = allPairsSettings.ReplicationPairMessageContexts[this.RcmActionSignature.DiskId];

                var serviceSettings = ServiceSettings.Instance.GetSettings();

                var properties = ServiceProperties.Instance; 

                var propertyDictionary = new Dictionary<string, string>();

                propertyDictionary.Add("LocalPreferencesFilePath", properties.DataProtectionLocalPrefFilePath);
                propertyDictionary.Add("ServiceInstallPath", properties.InstallLocation);

                // Copied so the flag added below does not change the shared service settings.
                var tunableKeyValuePairs = new Dictionary<string, string>(serviceSettings.Tunables);

                // Always set here, so it overrides any tunable with the same key from the service
                // settings.
                tunableKeyValuePairs["IsAzureStackHubVm"] = Configurator.Instance.GetConfig().IsAzureStackHub ? "1" : "0";

                serializedPayloadForDataProtection = new DataProtectionSyncRcmInput()
                {
                    ReplicationPairAction = currentAction,
                    ProtectionPairContext = allPairsSettings.ProtectionPairContext,
                    ReplicationPairMessageContext = messageContextForCurrentPair,
                    DataPathTransportType = allPairsSettings.DataPathTransportType,
                    DataPathTransportSettings = allPairsSettings.DataPathTransportSettings,
                    ControlPathTransportType = serviceSettings.ControlPathTransportType,
                    ControlPathTransportSettings = serviceSettings.ControlPathTransportSettings,
                    TelemetrySettings = protectedMachineTelemetrySettings,
                    Tunables = tunableKeyValuePairs,
                    Properties = propertyDictionary
                }.JsonSerialize<DataProtectionSyncRcmInput>();

                // The file is rewritten only when the payload text changed or the file is missing;
                // an unchanged payload does not touch the file.
                if (string.IsNullOrWhiteSpace(this.SerializedPayloadSentToDataProtection)
                    || string.Compare(this.SerializedPayloadSentToDataProtection, serializedPayloadForDataProtection) != 0
                    || !File.Exists(this.ActionSettingsFilePath))
                {
                    // We should refresh it only after settings have changed or there is no settings file on the local machine
                    isUpdateRequired = true;
                }

                this.SessionTrackingDetails = refreshedSettings.SettingsSyncTrackingId;
            }

            // File I/O happens outside the lock so other settings readers are not blocked on the
            // disk.
            if (isUpdateRequired)
            {
                if (!Directory.Exists(this.ActionSettingsFolder))
                {
                    CommonUtils.CreateDirectory(this.ActionSettingsFolder);
                }

                // Overwritten atomically so the sync process never reads a half-written file.
                CommonUtils.AtomicFileOverwrite(
                        serializedPayloadForDataProtection,
                        this.ActionSettingsFilePath,
                        false);
                // Recorded only after the write succeeds; if the write fails, the next call tries
                // again.
                this.SerializedPayloadSentToDataProtection = serializedPayloadForDataProtection;
            }
        }
    }
}
