namespace RcmAgentCommonLib.Service
{
    using System;

    /// <summary>
    /// Fixed properties of an agent service: names and the paths it works with.
    /// </summary>
    public interface IServiceProperties
    {
        string ServiceName { get; }

        string ServiceDisplayName { get; }

        string ServiceExecutableName { get; }

        string ComponentName { get; }

        string ServiceVersion { get; }

        string AgentFriendlyName { get; }

        string InstallLocation { get; }

        string ConfigFilePath { get; }

        string AgentSettingsFilePath { get; }

        string LocalPreferencesFilePath { get; }

        string DefaultLogFolder { get; }

        string DefaultReplicationStateRootFolder { get; }

        string DefaultMachineIdentifier { get; }
    }

    public interface ILoggerTunables
    {
        bool DebugLoggingEnabled { get; }
    }

    public interface IRcmAgentTaskTunables
    {
        /// <summary>
        /// How long a stop waits for a task's run to end.
        /// </summary>
        TimeSpan TaskStopTimeout { get; }
    }

    /// <summary>
    /// Start and stop of a service, used by the service host and by runinteractive.
    /// </summary>
    public interface IServiceControl
    {
        void StartInternal();

        void StopInternal();
    }

    /// <summary>
    /// A task that carries out one RCM action and takes the settings it is refreshed with.
    /// </summary>
    public interface IRcmActionExecution<TSettings>
    {
        bool IsSettingsRefreshRequested { get; }

        void RefreshSettings(TSettings settings);

        string GetSettingsChangeTrackingIdInUse();
    }

    /// <summary>
    /// Identifies one RCM action: its id and name, and the source machine and disk it acts on.
    /// </summary>
    public class RcmActionSignature : IEquatable<RcmActionSignature>
    {
        public RcmActionSignature(string id, string actionName, string sourceMachineId, string diskId)
        {
            this.Id = id;
            this.ActionName = actionName;
            this.SourceMachineId = sourceMachineId;
            this.DiskId = diskId;
        }

        public string Id { get; }

        public string ActionName { get; }

        public string SourceMachineId { get; }

        public string DiskId { get; }

        public bool Equals(RcmActionSignature other) => other != null && this.ToString() == other.ToString();

        public override bool Equals(object obj) => this.Equals(obj as RcmActionSignature);

        public override int GetHashCode() => this.ToString().GetHashCode();

        public override string ToString() => $"{this.ActionName}/{this.Id}/{this.SourceMachineId}/{this.DiskId}";
    }
}
