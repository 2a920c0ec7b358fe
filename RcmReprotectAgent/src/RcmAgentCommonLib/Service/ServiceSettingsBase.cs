/*
 * Keeps the agent settings as JSON in the file at AgentSettingsFilePath, and every read and write
 * of that file goes through one lock. Derived classes supply how settings are fetched from RCM,
 * merged, created empty, listed per machine and pruned. RefreshSettings ties these steps together:
 * it fetches from RCM, merges with the file's settings, removes the settings of purged or
 * disassociated machines and writes the result back.
 */
namespace RcmAgentCommonLib.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::LoggerInterface;
    using RcmContract;

    /// <summary>
    /// The agent settings that RCM serves, kept in the agent settings file and refreshed from RCM.
    /// </summary>
    public abstract class ServiceSettingsBase<TSettings>
        where TSettings : AgentSettingsBase
    {
        /// <summary>
        /// Inside RefreshSettings, GetSettings and UpdateAgentSettings take this lock again while
        /// it is already held. This works because a C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object settingsLock = new object();

        protected ServiceSettingsBase(IServiceProperties serviceProperties, ILogger logger)
        {
            this.SvcProperties = serviceProperties;
            this.LoggerInstance = logger;
        }

        protected IServiceProperties SvcProperties { get; }

        protected ILogger LoggerInstance { get; }

        /// <summary>
        /// The settings in the agent settings file; empty settings when there is none.
        /// </summary>
        public TSettings GetSettings()
        {
            lock (this.settingsLock)
            {
                string path = this.SvcProperties.AgentSettingsFilePath;
                // An absent file, or content that deserializes to null, yields the empty settings
                // from InstantiateAgentSettings.
                TSettings settings = File.Exists(path) ? File.ReadAllText(path).JsonDeserialize<TSettings>() : null;
                return settings ?? this.InstantiateAgentSettings();
            }
        }

        public void UpdateAgentSettings(TSettings settings, bool saveWithoutEncryption)
        {
            lock (this.settingsLock)
            {
                string path = this.SvcProperties.AgentSettingsFilePath;
                // Creates the folder if it doesn't exist, so the first save on a new install
                // doesn't fail with DirectoryNotFoundException.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, RcmDataContractUtils.JsonSerialize(settings));
            }
        }

        /// <summary>
        /// Fetches the settings from RCM, merges them with those held, drops the machines that are
        /// purged or disassociated, and saves the result.
        /// </summary>
        public TSettings RefreshSettings()
        {
            // The RCM fetch happens before the lock is taken, so other reads and writes of the
            // file aren't held up during the call.
            TSettings received = this.FetchPartialSettingsFromRcm();
            lock (this.settingsLock)
            {
                TSettings merged = this.MergeExistingSettings(this.GetSettings(), received);
                var present = this.EnumerateMachineIDsForWhichReplicationSettingsArePresentInternal(merged);
                // Distinct removes a machine that is both purged and disassociated only once, and
                // the present filter skips machines with no replication settings. For example,
                // purged {A,B}, disassociated {B,C} and present {B,C,D} remove B and C. ToList
                // fixes the ids before removal changes merged.
                foreach (string machineId in this.EnumeratePurgedMachinesInternal(merged).Concat(this.EnumerateDisassociatedMachinesInternal(merged)).Distinct().Where(present.Contains).ToList())
                {
                    this.RemoveMachineSettingsInternal(merged, machineId);
                }

                // The pruned settings are both saved and returned, so the caller sees what the
                // file now holds.
                this.UpdateAgentSettings(merged, saveWithoutEncryption: true);
                return merged;
            }
        }

        public List<string> EnumerateMachineIDsForWhichReplicationSettingsArePresent() =>
            this.EnumerateMachineIDsForWhichReplicationSettingsArePresentInternal(this.GetSettings());

        /// <summary>
        /// Reads the file on each call. With no file, this returns the tracking id of freshly
        /// instantiated settings.
        /// </summary>
        public string GetSettingsSyncTrackingId() => this.GetSettings().SettingsSyncTrackingId;

        public abstract TSettings FetchPartialSettingsFromRcm();

        protected abstract TSettings InstantiateAgentSettings();

        protected abstract string GetTelemetryEventHubSasUriInternal(TSettings agentSettings);

        protected abstract string GetTelemetryBlobContainerSasUriInternal(TSettings agentSettings);

        protected abstract DateTime GetVmMonitoringSasUriRenewalTimeForSourceMachineInternal(TSettings agentSettings, string machineId);

        protected abstract List<string> EnumerateProtectedSourceMachineIDsInternal(TSettings agentSettings);

        protected abstract List<string> EnumerateMachineIDsForWhichReplicationSettingsArePresentInternal(TSettings agentSettings);

        protected abstract List<string> EnumerateDisassociatedMachinesInternal(TSettings agentSettings);

        protected abstract List<string> EnumeratePurgedMachinesInternal(TSettings agentSettings);

        protected abstract void RemoveMachineSettingsInternal(TSettings agentSettings, string machineId);

        protected abstract TSettings MergeExistingSettings(TSettings existingAgentSettings, TSettings receivedSettings);
    }
}
