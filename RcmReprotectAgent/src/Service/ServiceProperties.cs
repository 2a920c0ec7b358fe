namespace RcmReprotectAgent.Service
{
    using System;
    using System.IO;
    using System.Reflection;
    using RcmAgentCommonLib.Service;

    /// <summary>
    /// The agent's names and paths. Its data (configuration, settings, logs, replication state)
    /// lives in the folder that RCM_REPROTECT_AGENT_DATA names, by default
    /// &lt;common application data&gt;/RcmReprotectAgent.
    /// </summary>
    public sealed class ServiceProperties : IServiceProperties
    {
        public static readonly ServiceProperties Instance = new ServiceProperties();

        private ServiceProperties()
        {
        }

        public string ServiceName => "RcmReprotectAgent";

        public string ServiceDisplayName => "Contoso On-Premise to Azure Reprotect agent";

        public string ServiceExecutableName => "RcmReprotectAgent.exe";

        public string ComponentName => "ReprotectAgent";

        public string ServiceVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public string AgentFriendlyName => Environment.MachineName;

        public string InstallLocation => AppDomain.CurrentDomain.BaseDirectory;

        public string DataFolder =>
            Environment.GetEnvironmentVariable("RCM_REPROTECT_AGENT_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), this.ServiceName);

        public string ConfigFilePath => Path.Combine(this.DataFolder, "Config", "RcmReprotectAgentConfig.json");

        /// <summary>
        /// Ends with a separator: callers append file names to it.
        /// </summary>
        public string AgentSettingsFolderPath => Path.Combine(this.DataFolder, "Settings") + Path.DirectorySeparatorChar;

        public string AgentSettingsFilePath => this.AgentSettingsFolderPath + "AgentSettings.json";

        public string LocalPreferencesFilePath => Path.Combine(this.DataFolder, "Config", "LocalPreferences.json");

        public string DefaultLogFolder => Path.Combine(this.DataFolder, "Logs");

        public string DefaultReplicationStateRootFolder => Path.Combine(this.DataFolder, "ReplicationState");

        public string DefaultMachineIdentifier => Guid.Empty.ToString();

        public string DefaultInstrumentationKey => string.Empty;

        /// <summary>
        /// The sync program, beside the agent's exe.
        /// </summary>
        public string SyncActionHandlerExecutablePath => Path.Combine(this.InstallLocation, "DataProtectionSyncRcm.exe");

        /// <summary>
        /// The sync program's local preferences, handed to it in its input file.
        /// </summary>
        public string DataProtectionLocalPrefFilePath => Path.Combine(this.DataFolder, "Config", "DataProtectionSyncRcmLocalPreferences.json");

        public string CreateAndGetReplicationStateFolderPath(string sourceMachineId, string diskId, string replicationStateRootFolderPath, string replicationStateSubFolderPath)
        {
            string path = Path.Combine(replicationStateRootFolderPath, sourceMachineId, diskId, replicationStateSubFolderPath ?? string.Empty);
            Directory.CreateDirectory(path);
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
