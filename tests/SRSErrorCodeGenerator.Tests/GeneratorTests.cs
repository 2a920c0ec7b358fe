/*
 * Each test gets its own temp root that mirrors the example's folder tree, holding only its src
 * XML files. It runs SRSErrorCodeGenerator.exe in one mode against that root and checks the files
 * under root/out by their text. xUnit creates a new instance per test, so the constructor and
 * Dispose give every test untouched sources. Edit changes a source XML before Run to force a
 * particular output or error. Run asserts the expected exit code and returns stdout, which the
 * failure tests search for the generator's message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace SRSErrorCodeGenerator.Tests
{
    /// <summary>Runs each mode of the generator (under mono) on a fresh copy of examples/srs.</summary>
    public class GeneratorTests : IDisposable
    {
        /// <summary>
        /// The test output directory; the generator exe and Schema/SRSErrors.xsd are both resolved
        /// from here.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) keeps each instance's root apart, so
        /// tests never share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "srs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null unless a test sets it; Run then uses root as the working directory.
        /// </summary>
        private string workingDirectory;

        public GeneratorTests()
        {
            // Resolved four levels up from Bin, then normalised by GetFullPath so the Replace
            // calls below match the enumerated paths.
            string example = Path.GetFullPath(Path.Combine(Bin, "../../../../examples/srs"));
            // Every directory is recreated, even empty ones, but only XML under src is copied, so
            // no other example file reaches the copy.
            foreach (string dir in Directory.GetDirectories(example, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(example, root));
            foreach (string file in Directory.GetFiles(Path.Combine(example, "src"), "*.xml", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(example, root));
        }

        /// <summary>
        /// Recursive, so generated outputs under out are removed along with the copied sources.
        /// </summary>
        public void Dispose() => Directory.Delete(this.root, true);

        private string Run(int exitCode, params string[] args)
        {
            // The exe path is quoted and the arguments are joined with spaces, so a string like
            // "/errors /Agent" arrives as two arguments.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "SRSErrorCodeGenerator.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = this.workingDirectory ?? this.root
            };
            // ROOT and the Monitoring project path point the generator at the temp copy;
            // MONO_IOMAP=all makes mono tolerate path case and separator differences.
            psi.EnvironmentVariables["BUILD_COREXT"] = "1";
            psi.EnvironmentVariables["ROOT"] = this.root;
            psi.EnvironmentVariables["RecSrvMonitoringProjectPath"] = Path.Combine(this.root, "src/Monitoring");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Stdout is read to the end before WaitForExit so a full pipe cannot stall the
                // child and hang the wait.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The output is the assertion message, so a wrong exit code shows what the
                // generator printed.
                Assert.True(p.ExitCode == exitCode, output);
                return output;
            }
        }

        private string Out(string file) => File.ReadAllText(Path.Combine(this.root, "out", file));

        /// <summary>
        /// Returns a path only; unlike Out, it reads nothing.
        /// </summary>
        private string Src(string file) => Path.Combine(this.root, "src", file);

        /// <summary>
        /// The text must contain from first, so a stale edit fails here instead of silently
        /// changing nothing; Replace changes every occurrence.
        /// </summary>
        private void Edit(string file, string from, string to)
        {
            string text = File.ReadAllText(Src(file));
            Assert.Contains(from, text);
            File.WriteAllText(Src(file), text.Replace(from, to));
        }

        [Theory]
        [InlineData("/Agent")]
        [InlineData("/errors /Agent")]
        public void ComponentModeWritesEnumResxAndExceptions(string args)
        {
            // Both argument forms must produce the same component files.
            Run(0, args);
            // The \s+ allows any alignment padding between the name and the value.
            Assert.Matches(@"DiskFull\s+= 1002,", Out("errors/AgentErrorCode.cs"));
            Assert.Contains("public static AgentException DiskFull(string DiskName)", Out("errors/AgentException.cs"));
            Assert.Contains("{\"Retryable\", \"True\"}", Out("errors/AgentException.cs"));
            Assert.Contains("Error_1001_1002_Custom_Aggregated_Message", Out("errors/AgentErrors.resx"));
        }

        [Fact]
        public void SrsErrorHandlingWritesSrsFilesAllDraTagsAndSrsMetrics()
        {
            // Adds a Title before code 1002 to check that the extra element survives into the SRS
            // output.
            Edit("Service/RcmErrorHandling/Errors/Errors.xml", "<Code>1002</Code>", "<Title>Disk full</Title><Code>1002</Code>");
            Run(0, "/srserrorhandling");
            Assert.Contains("<EnumName>DiskFull</EnumName>", Out("errors/Errors.xml"));
            Assert.Contains("<Title>Disk full</Title>", Out("errors/Errors.xml"));
            Assert.Contains("<Code>1002</Code>", Out("errors/Errors.xml"));
            // With no ValidationEventHandler set, a schema violation throws while reading, so
            // reading to the end is the validity check.
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.Schemas.Add(null, Path.Combine(Bin, "Schema/SRSErrors.xsd"));
            using (XmlReader reader = XmlReader.Create(Path.Combine(this.root, "out/errors/Errors.xml"), settings))
                while (reader.Read()) { }
            Assert.Contains("Error_1002_Summary", Out("errors/SrsErrors.resx"));
            Assert.Contains("public partial class SrsException : System.Exception", Out("errors/SrsException.cs"));
            Assert.Contains("{\"AgentNotReachable\", \"AGT1001\"}", Out("errors/DraErrorTags.cs"));
            Assert.Contains("AllDraErrorCode", Out("errors/AllDraErrorCode.cs"));
            Assert.Contains("<Name>JobDuration</Name>", Out("metrics/Metrics.xml"));
        }

        [Theory]
        [InlineData("/rcmdatacontract", "RcmDataContract")]
        [InlineData("/datacontract", "SrsDataContract")]
        [InlineData("/gatewaydatacontract", "GatewayDataContract")]
        public void DataContractModesWriteOnlyTheEnum(string mode, string component)
        {
            Run(0, mode);
            Assert.Contains("public enum " + component + "ErrorCode", Out("errors/" + component + "ErrorCode.cs"));
            // Exactly one file may exist, so these modes must write no resx or exception class
            // beside the enum.
            Assert.Single(Directory.GetFiles(Path.Combine(this.root, "out/errors")));
        }

        [Fact]
        public void VMwareModeReadsComponentsBesideTheWorkingFolder()
        {
            // Set before Run so the generator starts inside the VMware interfaces folder and finds
            // components relative to it.
            this.workingDirectory = Src("VMware/VMware.Interfaces");
            Run(0, "/inmagevmware");
            Assert.Contains("public static VMwareClientException DiskFull(string DiskName)", Out("errors/VMwareClientException.cs"));
        }

        [Fact]
        public void MetricsModeWritesTheMetricsComponentFromComponentsXmlLocation()
        {
            Run(0, "/metrics", "/-", "/componentsXmlLocation:" + Src("Metrics"));
            Assert.Contains("namespace Example.Metrics", Out("metrics/Metrics.cs"));
        }

        [Fact]
        public void EventsModeWritesEventClasses()
        {
            // Adds quotes and a backslash to the message: the verbatim form must read Job ""x""
            // failed in C:\jobs. and the escaped form Job \"x\" failed in C:\\jobs. with a
            // trailing space.
            Edit("Service/RcmLogger/Events/Events.xml", "<Message>Job failed.</Message>", @"<Message>Job ""x"" failed in C:\jobs.</Message>");
            Run(0, "/events", "/RcmService");
            Assert.Contains("public static RcmEvent JobStarted(string JobId, int RetryAttempt)", Out("events/RcmEvents.cs"));
            Assert.Contains(@"(@""Job """"x"""" failed in C:\jobs."",", Out("events/RcmEvents.cs"));
            Assert.Contains(@"= ""Job \""x\"" failed in C:\\jobs. "";", Out("events/RcmEvents.cs"));
        }

        [Fact]
        public void MetricComponentsModeWritesLogMethodsWithSortedDimensions()
        {
            Run(0, "/metriccomponents", Src("Service/RcmErrorHandling/MetricsComponents.xml"), "/SrsMetrics");
            // JobType comes before Region in the signature, which shows the dimensions are sorted
            // by name.
            Assert.Contains("LogJobDuration(string JobType, string Region, long logValue, JobDurationAnnotationType annotations)", Out("metrics/SrsMetrics.cs"));
        }

        [Fact]
        public void MonitoringModeWritesEachComponentUnderItsOwnNames()
        {
            Run(0, "/monitoringcomponents");
            string gateway = Out("monitoring/GatewayMonitoring.cs");
            Assert.Contains("namespace Example.Gateway.Monitoring", gateway);
            // Nothing from the Rcm component may leak into the Gateway output.
            Assert.DoesNotContain("Rcm", gateway);
            Assert.Contains("{ \"AgentHeartbeatMissed\", true },", gateway);
            Assert.Contains("VmReplicationFailed_EmailSubject", Out("monitoring/RcmMonitoring.resx"));
        }

        [Fact]
        public void HealthIssueModeWritesEachComponentUnderItsOwnNames()
        {
            Run(0, "/healthissuecomponents", Src("HealthIssues/HealthIssueComponents.xml"));
            string gateway = Out("healthissues/GatewayHealthIssues.cs");
            Assert.Contains("public enum GatewayHealthIssueName", gateway);
            Assert.DoesNotContain("Rcm", gateway);
            // The Gateway output maps issue 1002 to a 30-minute TimeSpan.
            Assert.Contains("[1002] = TimeSpan.FromMinutes(30),", gateway);
        }

        [Fact]
        public void DuplicateErrorCodeIsReportedAndNothingWritten()
        {
            // The trailing "<" anchors the match to the exact value; turning 1002 into 1001 gives
            // two enum names one code.
            Edit("Service/RcmErrorHandling/Errors/Errors.xml", "<ErrorCode>1002<", "<ErrorCode>1001<");
            Assert.Contains("ErrorCode: 1001, EnumNames: AgentNotReachable, DiskFull", Run(1, "/Agent"));
            // A duplicate stops the run before any error file is written.
            Assert.Empty(Directory.GetFiles(Path.Combine(this.root, "out/errors")));
        }

        [Fact]
        public void ParameterInSummaryIsReported()
        {
            // A %DiskName; placeholder is not allowed in a summary, and the message names it as
            // the culprit.
            Edit("Service/RcmErrorHandling/Errors/Errors.xml", "<Summary>Disk full.", "<Summary>Disk %DiskName; full.");
            Assert.Contains("Culprits: %DiskName;.", Run(1, "/Agent"));
        }

        [Fact]
        public void HealthIssueParentMustBeInTheSameGroup()
        {
            // The copy moves to group Other and renames ReplicationStalled but keeps its parent
            // references, so parents defined only in Replication are absent in Other.
            File.WriteAllText(Src("HealthIssues/Issues/Other.xml"),
                File.ReadAllText(Src("HealthIssues/Issues/HealthIssues.xml")).Replace("<HealthIssueGroupId>Replication<", "<HealthIssueGroupId>Other<")
                    .Replace("<HealthIssueName>ReplicationStalled<", "<HealthIssueName>Elsewhere<"));
            Assert.Contains("[Other]: Definitions absent for the following parent health issues.",
                Run(1, "/healthissuecomponents", Src("HealthIssues/HealthIssueComponents.xml")));
        }
    }
}
