/*
 * Drives the agent's sync and VM health jobs against the RCM server and checks what they leave
 * behind: the sync program's record, the markers and input file it removes, the agent's log, and
 * the monitoring messages that the server stores. Each test gets a server and an agent that is
 * configured and registered by the constructor, and that Dispose unregisters and unconfigures.
 * SendVmHealth writes the disk's state file, runs the health handler once and returns the body of
 * the newest message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using RcmAgentCommonLib.Service;
using RcmReprotectAgent.Config;
using RcmReprotectAgent.Service;
using RcmReprotectAgent.Utilities;
using RcmServer;
using Xunit;
using static AgentTestEnvironment;

/// <summary>
/// The sync and VM health jobs against the RCM stand-in serving examples/agent/rcmdata-sync.json
/// (machine-1, disk-1: a drain and a sync action, and a ReportVmHealth action of the machine).
/// </summary>
public class SyncAndHealthTests : IDisposable
{
    /// <summary>
    /// The folder the sync program writes its record to; it is under Root, so every run starts with
    /// none.
    /// </summary>
    private static readonly string SyncOut = Path.Combine(Root, "sync");
    private readonly RcmStandIn server;

    /// <summary>
    /// Set before the first test runs, so the sync program that the agent launches inherits the
    /// variable from this process.
    /// </summary>
    static SyncAndHealthTests() => Environment.SetEnvironmentVariable("SYNC_HANDLER_OUT", SyncOut);

    public SyncAndHealthTests()
    {
        string url;
        (this.server, url) = StartRcm(Data("rcmdata-sync.json"));
        Run("configure", "/ApplianceConfigLocation:" + Data("applianceconfig.json"));
        // Every test needs a registered agent, so a failed register fails the test here.
        Assert.Equal(0, Run("register", "/RcmServiceUri:" + url).ExitCode);
    }

    /// <summary>
    /// The log line written when the sync job's program exits with 0; the first test waits for it.
    /// </summary>
    private const string Succeeded = "The program of 'ReprotectSync/machine-1_disk-1_ReprotectSync/machine-1/disk-1' succeeded.";

    /// <summary>
    /// Reads the whole log each time, so WaitFor sees lines written since its last poll.
    /// </summary>
    private static string Log => File.ReadAllText(Path.Combine(ServiceProperties.Instance.DefaultLogFolder, "RcmReprotectAgent.log"));

    /// <summary>
    /// The state file of pair-1 under the configured state root; the health job reads the last
    /// applied change time from it.
    /// </summary>
    private static string StateFile => ReplicationStatePathUtils.GetAppliedInfoFilePath(
        "machine-1", "disk-1", Configurator.Instance.GetReplicationStateRootFolderPath(), "pair-1");

    public void Dispose()
    {
        // Undoes the constructor in reverse order, so the next test starts from an agent that is
        // neither registered nor configured.
        Run("unregister");
        Run("unconfigure");
        this.server.Stop();
    }

    [Fact]
    public void ServiceRunsTheSyncProgramWithItsInputFile()
    {
        string marker = ReplicationStatePathUtils.GetResyncRequiredFilePath("machine-1", "disk-1", Configurator.Instance.GetReplicationStateRootFolderPath(), "pair-1");
        File.WriteAllText(marker, string.Empty);
        new SyncActionHandler(new RcmActionSignature("machine-1_disk-1_ReprotectSync", "ReprotectSync", "machine-1", "disk-1"), ServiceSettings.Instance.GetSettings())
            .RefreshSettings(ServiceSettings.Instance.GetSettings());
        // Refreshing a handler's settings does not run the sync program, so the marker is still
        // there.
        Assert.True(File.Exists(marker));
        string record = Path.Combine(SyncOut, "DataProtectionSyncRcm.jsonl");
        // Removing the record first leaves only this run's line, which Single below depends on.
        File.Delete(record);

        IServiceControl service = new RcmReprotectAgentService();
        service.StartInternal();
        WaitFor(() => Log.Contains(Succeeded));
        service.StopInternal();

        // The program's arguments are "onpremtarget", the machine id, the disk id and the path of
        // its input file.
        var run = JObject.Parse(File.ReadLines(record).Single());
        string inputFile = (string)run["Args"][3];
        Assert.Equal(new[] { "onpremtarget", "machine-1", "disk-1" }, run["Args"].Take(3).Select(a => (string)a));
        Assert.Equal("ReprotectSync", (string)run["Input"]["ReplicationPairAction"]["ActionType"]);
        Assert.Equal("bios-1", (string)run["Input"]["TelemetrySettings"]["SourceMachineBiosId"]);
        // A successful run removes the resync marker and deletes the input file that was written
        // for it.
        Assert.False(File.Exists(marker));
        Assert.False(File.Exists(inputFile));
    }

    [Fact]
    public void FailingSyncProgramIsReportedWithItsExitCode()
    {
        // The launched program returns this value as its exit code, so the handler goes down its
        // failure path.
        Environment.SetEnvironmentVariable("SYNC_HANDLER_EXIT_CODE", "3");
        try
        {
            var handler = new SyncActionHandler(
                new RcmActionSignature("machine-1_disk-1_ReprotectSync", "ReprotectSync", "machine-1", "disk-1"),
                ServiceSettings.Instance.GetSettings());
            handler.Start();
            // The failure log line holds the exit code and the pair's parameters as JSON.
            WaitFor(() => Log.Contains("failed with exit code 3. Params: {\"SourceMachineId\":\"machine-1\",\"DiskId\":\"disk-1\"}"));
            handler.Stop();
        }
        finally
        {
            // Removes the variable again, so later tests see the program exit with 0.
            Environment.SetEnvironmentVariable("SYNC_HANDLER_EXIT_CODE", null);
        }
    }

    [Fact]
    public void VmHealthMessageOfAFreshDiskHasNoIssue()
    {
        var disk = (JObject)SendVmHealth(TimeSpan.Zero)["DiskHealthDetails"].Single();

        // The pair context comes through as a JSON string, not as a nested object.
        Assert.Equal("{\"SourceMachineId\":\"machine-1\",\"SourceDiskId\":\"disk-1\"}", (string)disk["ReplicationPairContext"]);
        Assert.Empty(disk["HealthIssues"]);
    }

    /// <summary>
    /// The test expects 45 minutes to lie past the warning threshold only and 120 minutes past the
    /// critical one, so each threshold lies between those ages.
    /// </summary>
    [Theory]
    [InlineData(45, "RpoThresholdViolatedWarning", "Warning")]
    [InlineData(120, "RpoThresholdViolatedCritical", "Error")]
    public void RpoPastAThresholdRaisesItsIssue(int minutes, string issueCode, string severity)
    {
        var issue = SendVmHealth(TimeSpan.FromMinutes(minutes))["DiskHealthDetails"][0]["HealthIssues"].Single();

        Assert.Equal(issueCode, (string)issue["IssueCode"]);
        Assert.Equal(severity, (string)issue["Severity"]);
    }

    [Fact]
    public void DiskWithoutStateFileIsLeftOutOfTheMessage()
    {
        // With no state file, the disk is left out of the message, not reported without a time.
        Assert.Empty(SendVmHealth(null)["DiskHealthDetails"]);
    }

    [Fact]
    public void VmHealthRunOnSettingsWithoutItsMachineIsLoggedByTheHandler()
    {
        var handler = new ReportVmHealthActionHandler(
            new RcmActionSignature("machine-1_ReportVmHealth", "ReportVmHealth", "machine-1", null),
            ServiceSettings.Instance.GetSettings());
        var refreshed = ServiceSettings.Instance.GetSettings();
        // The handler gets settings without machine-1's replication settings, so its run has no
        // machine to report on and logs the failure.
        refreshed.ReplicationSettings.Clear();
        handler.RefreshSettings(refreshed);
        handler.Start();
        WaitFor(() => Log.Contains("Failed to send Vm health message for machine 'machine-1'."));
        handler.Stop();
    }

    /// <summary>
    /// Writes the disk's state file with a last applied change of the given age (none: no file),
    /// runs the VM health job once and returns the message body that RCM received.
    /// </summary>
    private static JObject SendVmHealth(TimeSpan? age)
    {
        File.Delete(StateFile);
        if (age.HasValue)
        {
            // The time is written as a file time (100 ns units since 1601, UTC), age before now;
            // an age of zero gives a disk that is current.
            File.WriteAllText(StateFile, new JObject { ["LastAppliedChangeTimeStamp"] = DateTime.UtcNow.Subtract(age.Value).ToFileTimeUtc() }.ToString());
        }

        string messages = Path.Combine(RcmOut, "SendMonitoringMessage.jsonl");
        // Counting the lines first lets the wait below notice only this run's message, so Last is
        // that message.
        int sent = File.Exists(messages) ? File.ReadAllLines(messages).Length : 0;
        var handler = new ReportVmHealthActionHandler(
            new RcmActionSignature("machine-1_ReportVmHealth", "ReportVmHealth", "machine-1", null),
            ServiceSettings.Instance.GetSettings());
        handler.Start();
        WaitFor(() => File.Exists(messages) && File.ReadAllLines(messages).Length > sent);
        handler.Stop();

        var body = JObject.Parse(File.ReadAllLines(messages).Last())["Body"];
        Assert.Equal("ReprotectAgentAzureToOnPremVmHealth", (string)body["MessageProperties"]["MessageType"]);
        // MessageBody is itself a JSON string inside the stored body, so it is parsed a second
        // time.
        return JObject.Parse((string)body["MessageBody"]);
    }

    /// <summary>
    /// Polls up to 300 times, 100 ms apart (about 30 s), then checks once more, so a condition that
    /// never turns true fails the test.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }

        Assert.True(condition());
    }
}
