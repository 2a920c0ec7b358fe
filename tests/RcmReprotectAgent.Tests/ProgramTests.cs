/*
 * Tests drive the reprotect agent's command-line actions through Run, then check exit codes, error
 * text, and the config, settings, log and service-state files those actions leave behind. The long
 * scenario test depends on its order: register fails before configure, and later steps rely on the
 * registration, proxy and service state left by earlier ones, ending with unregister and then
 * unconfigure. The other tests call the service class through IServiceControl directly and check
 * how exceptions map to retryable or non-retryable agent errors.
 */
using System;
using System.IO;
using System.Linq;
using RcmAgentCommonLib.Service;
using RcmReprotectAgent.Service;
using Xunit;
using static AgentTestEnvironment;

public class ProgramTests
{
    /// <summary>
    /// Expression-bodied, so the path is read from the singleton again at each use rather than
    /// captured once.
    /// </summary>
    private static string ConfigFile => ServiceProperties.Instance.ConfigFilePath;

    [Fact]
    public void UnknownActionGivesOneAndTheAgentError()
    {
        // An unknown action is reported as an UnhandledException agent error, not as usage text.
        var (exitCode, error) = Run("nosuchaction");

        Assert.Equal(1, exitCode);
        Assert.Contains("ErrorCode: UnhandledException", error);
    }

    [Fact]
    public void MissingOrMalformedArgumentGivesUsageAndOne()
    {
        var missing = Run("configure");
        // Without the leading slash and colon the argument is malformed: a missing argument yields
        // the usage line, a malformed one yields InvalidCommandLineInput, and both exit with 1.
        var malformed = Run("configure", "ApplianceConfigLocation");

        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Usage: RcmReprotectAgent.exe configure /ApplianceConfigLocation:<value>", missing.Error);
        Assert.Equal(1, malformed.ExitCode);
        Assert.Contains("InvalidCommandLineInput", malformed.Error);
    }

    [Fact]
    public void ServiceStartsAndStopsThroughServiceControl()
    {
        // StartInternal must come before StopInternal; the log then has to show the start, the end
        // of ActionsTask and the stop.
        IServiceControl service = new RcmReprotectAgentService();
        service.StartInternal();
        service.StopInternal();

        string log = File.ReadAllText(Path.Combine(ServiceProperties.Instance.DefaultLogFolder, "RcmReprotectAgent.log"));
        Assert.Contains("Service started.", log);
        Assert.Contains("Task 'ActionsTask' ended.", log);
        Assert.Contains("Service stopped.", log);
    }

    [Fact]
    public void ActionsAgainstTheStandIns()
    {
        var (server, url) = StartRcm(Data("rcmdata.json"));
        try
        {
            // Register is expected to fail while the agent is still unconfigured; the same URL
            // succeeds once configure has run.
            Assert.Equal(1, Run("register", "/RcmServiceUri:" + url).ExitCode);
            Assert.Equal(0, Run("configure", "/ApplianceConfigLocation:" + Data("applianceconfig.json")).ExitCode);
            Assert.Contains("\"IsConfigured\":true", File.ReadAllText(ConfigFile));
            // The service state is read back as plain text from a file under Root/services.
            Assert.Equal("Running", File.ReadAllText(Path.Combine(Root, "services", "RcmReprotectAgent")));

            // A malformed URI fails with 1 and does not block the valid register that follows.
            Assert.Equal(1, Run("register", "/RcmServiceUri:not-a-uri").ExitCode);
            Assert.Equal(0, Run("register", "/RcmServiceUri:" + url).ExitCode);
            // The agent settings file now holds machine-1, and unregister must remove it again.
            Assert.Contains("machine-1", File.ReadAllText(ServiceProperties.Instance.AgentSettingsFilePath));

            // A second register finds the agent registered and goes through Modify.
            Assert.Equal(0, Run("register", "/RcmServiceUri:" + url).ExitCode);
            Assert.Contains("registration updated with RCM", File.ReadAllText(Path.Combine(ServiceProperties.Instance.DefaultLogFolder, "RcmReprotectAgent.log")));

            Assert.Equal(0, Run("updatewebproxy", "/ProxyAddress:http://127.0.0.1:3128").ExitCode);
            Assert.Contains("http://127.0.0.1:3128", File.ReadAllText(ConfigFile));

            Assert.Equal(0, Run("setresyncrequiredforallreplications").ExitCode);
            // The jsonl file gets one line per recorded SetResyncRequired request, so this call
            // must add exactly one.
            Assert.Single(File.ReadAllLines(Path.Combine(RcmOut, "AzureToOnPremSetResyncRequired.jsonl")));

            // RCM ignores a resync request of another session; the agent swallows that answer.
            var resync = new RcmContract.AzureToOnPremSetResyncRequiredInput
            {
                ReplicationContext = "{\"SourceMachineId\":\"machine-1\",\"SourceDiskId\":\"disk-1\"}",
                ReplicationPairId = "pair-1",
                ReplicationSessionId = "old-session",
            };
            // Sent with a session id other than the current one; no exception may escape, and the
            // count must stay at one.
            new RcmApiInvoker().SetResyncRequired(resync);
            Assert.Single(File.ReadAllLines(Path.Combine(RcmOut, "AzureToOnPremSetResyncRequired.jsonl")));

            Assert.Equal(0, Run("stop").ExitCode);
            // Stop flips the state file to Stopped, and start must then succeed from that state.
            Assert.Equal("Stopped", File.ReadAllText(Path.Combine(Root, "services", "RcmReprotectAgent")));
            Assert.Equal(0, Run("start").ExitCode);

            Assert.Equal(0, Run("unregister").ExitCode);
            // Unregister clears IsRegistered while the agent stays configured, so unconfigure
            // comes last.
            Assert.Contains("\"IsRegistered\":false", File.ReadAllText(ConfigFile));
            Assert.DoesNotContain("machine-1", File.ReadAllText(ServiceProperties.Instance.AgentSettingsFilePath));

            Assert.Equal(0, Run("unconfigure").ExitCode);
            Assert.Contains("\"IsConfigured\":false", File.ReadAllText(ConfigFile));
        }
        finally
        {
            // Runs in finally so the server is stopped even when an assertion throws.
            server.Stop();
        }
    }

    [Fact]
    public void ErrorsCarryWhetherTheyAreRetryable()
    {
        // A wrapped WebException must come out retryable, while ServiceNotConfigured must not;
        // both use the same culture argument, so only the exception type differs.
        var network = new RcmReprotectAgent.ErrorHandling.RcmReprotectAgentException(new System.Net.WebException("connection reset"));
        var local = RcmAgentCommonLib.ErrorHandling.RcmAgentException.ServiceNotConfigured("RcmReprotectAgent");

        Assert.True(RcmReprotectAgent.ErrorHandling.ExceptionExtensions.ToRcmAgentError(network, "en-US").IsRetryableError);
        Assert.False(RcmReprotectAgent.ErrorHandling.ExceptionExtensions.ToRcmAgentError(local, "en-US").IsRetryableError);
    }
}
