using System;
using System.IO;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using RcmAgentCommonLib.Service;
using RcmContract;
using RcmReprotectAgent.Service;
using Xunit;
using static AgentTestEnvironment;
using W = DifferentialFileWriter;

public class DrainJobTests
{
    /// <summary>
    /// Five minutes before now as a FILETIME, the 100 ns since-1601 unit DifferentialFileWriter
    /// expects.
    /// </summary>
    private static readonly ulong T0 = (ulong)DateTime.UtcNow.AddMinutes(-5).ToFileTimeUtc();
    private const string Container = "http://127.0.0.1:10000/account1/logs-disk-1?sv=stub";

    /// <summary>
    /// Puts a differential file into the log container as the source agent would, as a page blob.
    /// </summary>
    public static void PutDifferential(string name, byte[] bytes)
    {
        var container = new CloudBlobContainer(new Uri(Container));
        container.CreateIfNotExists();
        var blob = container.GetPageBlobReference(name);
        // Page blobs hold whole 512-byte pages, so the size is rounded up, for example 1100 bytes
        // to 1536; PayloadSize keeps the unpadded length.
        var pages = new byte[(bytes.Length + 511) / 512 * 512];
        bytes.CopyTo(pages, 0);
        blob.Create(pages.Length);
        blob.WritePages(new MemoryStream(pages), 0);
        blob.Metadata["ProcessingState"] = "Completed";
        blob.Metadata["PayloadSize"] = bytes.Length.ToString();
        blob.SetMetadata();
    }

    /// <summary>
    /// Puts one differential file a change, in order, each with one change of the given data.
    /// </summary>
    public static void PutDifferentials(params (ulong Offset, byte[] Data)[] files)
    {
        for (int i = 0; i < files.Length; i++)
        {
            // File i covers start..start+10 and seq..seq+1 and names its predecessor's end as its
            // previous end; for i = 1, start = T0 + 10 and seq = 11, which is exactly where file 0
            // ended, so the files chain.
            ulong start = T0 + (ulong)i * 10, seq = 10 + (ulong)i;
            // Deltas (1, 10) put the single change on the end stamp (start + 10, seq + 1), as the
            // writer's doc requires.
            PutDifferential(W.FileName(start + 10, seq + 1, 0, start, seq, 0), W.Write(start, seq, start + 10, seq + 1, new[] { new W.Change(files[i].Offset, files[i].Data, 1, 10) }));
        }
    }

    public static ReprotectAgentSettings Settings() =>
        RcmDataContractUtils.JsonDeserialize<RcmStandInData>(File.ReadAllText(Data("rcmdata.json"))).ReprotectAgentSettings;

    /// <summary>
    /// Configures and registers the agent with a fresh RCM stand-in, runs the drain job on the
    /// given files (and a page blob without metadata, when one is named) until the container is
    /// empty (or ten seconds pass), then unregisters.
    /// </summary>
    private static byte[] Drain(params (ulong Offset, byte[] Data)[] files) => Drain(Settings(), null, files);

    private static byte[] Drain(ReprotectAgentSettings settings, string blobWithoutMetadata, params (ulong Offset, byte[] Data)[] files)
    {
        Directory.CreateDirectory(Path.Combine(Root, "disks"));
        // Deleting both folders means each run starts with no processed-file record and no
        // leftover blobs.
        foreach (string folder in new[] { Path.Combine(Root, "agent", "ReplicationState"), ContainerFolder })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        string image = Path.Combine(Root, "disks", "disk-1");
        // A zeroed 1 MiB image (1 << 20 bytes), so any byte the drain writes stands out.
        File.WriteAllBytes(image, new byte[1 << 20]);
        PutDifferentials(files);
        if (blobWithoutMetadata != null)
        {
            // A 512-byte blob with no metadata, placed among the differential files.
            new CloudBlobContainer(new Uri(Container)).GetPageBlobReference(blobWithoutMetadata).Create(512);
        }

        var (server, url) = StartRcm(Data("rcmdata.json"));
        try
        {
            Run("configure", "/ApplianceConfigLocation:" + Data("applianceconfig.json"));
            Run("register", "/RcmServiceUri:" + url);
            var handler = new DrainActionHandler(new RcmActionSignature("drain", "ReprotectDrainLogs", "machine-1", "disk-1"), settings);
            handler.Start();
            // Polls every 100 ms up to 100 times, about ten seconds, and stops early once the
            // container folder is empty or a resync note appears.
            for (int i = 0; i < 100 && Directory.GetFiles(ContainerFolder).Any() && !File.Exists(ResyncNotes); i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            handler.Stop();
            return File.ReadAllBytes(image);
        }
        finally
        {
            // Unregister and unconfigure run even after a failure, so the next test's configure
            // and register start clean.
            Run("unregister");
            Run("unconfigure");
            server.Stop();
        }
    }

    private static string ResyncNotes => Path.Combine(RcmOut, "AzureToOnPremSetResyncRequired.jsonl");

    private static string ContainerFolder => Path.Combine(Root, "storage", "account1", "logs-disk-1");

    [Fact]
    public void TwoFilesAreAppliedInOrderRecordedAndDeleted()
    {
        var first = Enumerable.Repeat((byte)1, 1024).ToArray();
        var second = Enumerable.Repeat((byte)2, 512).ToArray();

        // The files overlap: the first writes 1024 bytes from 4096 and the second 512 bytes from
        // 4608, so only the first 512 bytes of the first survive and the later file's bytes win.
        var bytes = Drain(Settings(), "stray", (4096, first), (4608, second));

        Assert.Equal(first.Take(512), bytes.Skip(4096).Take(512));
        Assert.Equal(second, bytes.Skip(4608).Take(512));
        Assert.Empty(Directory.GetFiles(ContainerFolder));
        // The last-processed-file record may sit in any folder under ReplicationState.
        Assert.True(Directory.GetFiles(Path.Combine(Root, "agent", "ReplicationState"), "cdplastprocessedfile.dat", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void ChangePastTheDiskEndIsNotWrittenAndResyncIsRequired()
    {
        // The change starts 256 bytes before the 1 MiB end and is 512 bytes long, so it would run
        // 256 bytes past the end.
        var bytes = Drain(((1 << 20) - 256, Enumerable.Repeat((byte)3, 512).ToArray()));

        Assert.All(bytes, b => Assert.Equal(0, b));
        Assert.Contains("WriteExceedsTargetDiskCapacity", File.ReadAllText(ResyncNotes));
    }

    [Fact]
    public void DiskThatReadsOnlineIsNotWritten()
    {
        // A marker file next to the image makes the disk read as online; the finally block removes
        // it so later tests see it offline.
        File.WriteAllText(Path.Combine(Root, "disks", "disk-1.online"), string.Empty);
        try
        {
            var bytes = Drain((0, Enumerable.Repeat((byte)4, 512).ToArray()));

            Assert.All(bytes, b => Assert.Equal(0, b));
            Assert.Contains("TargetDiskIsOnline", File.ReadAllText(ResyncNotes));
        }
        finally
        {
            File.Delete(Path.Combine(Root, "disks", "disk-1.online"));
        }
    }

    [Fact]
    public void LogContainerSasNearItsExpiryIsRenewedThroughRcm()
    {
        var settings = Settings();
        var action = settings.ReplicationSettings["machine-1"].RcmReplicationPairActions[0];
        var payload = RcmDataContractUtils.JsonDeserialize<ReprotectAgentDrainLogSettings>(action.InputPayload);
        // The expiry is set 30 minutes ahead; exactly one line in the renewal notes shows this
        // counts as near expiry.
        payload.TransportSettings.SasUriExpirationTime = DateTime.UtcNow.AddMinutes(30).Ticks;
        action.InputPayload = RcmDataContractUtils.JsonSerialize(payload);

        Drain(settings, null, (0, new byte[512]));

        Assert.Single(File.ReadAllLines(Path.Combine(RcmOut, "AzureToOnPremRenewReprotectAgentDiffSyncLogCtrSasUri.jsonl")));
    }

    public class RcmStandInData
    {
        public ReprotectAgentSettings ReprotectAgentSettings { get; set; }
    }
}
