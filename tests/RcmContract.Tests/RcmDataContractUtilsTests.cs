/*
 * Checks the RcmDataContractUtils JSON helpers on reprotect settings. Nested settings survive a
 * round trip, including a replication action whose drain settings are stored as a JSON string
 * payload. ToString of drain settings leaves out the SAS URI while the object keeps it. Unreadable
 * JSON gives null unless throwOnError is set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RcmContract;
using Xunit;

public class RcmDataContractUtilsTests
{
    /// <summary>
    /// The SAS URI's query holds a marker string, so the ToString test can check that the marker is
    /// absent from the text.
    /// </summary>
    private static ReprotectAgentDrainLogSettings DrainSettings() => new ReprotectAgentDrainLogSettings
    {
        ReplicationPairId = "pair1",
        SyncSessionStartTime = 132000000000000000,
        TransportSettings = new AzureBlobStorageBasedTransportSettings { ContainerName = "logs", BlobContainerSasUri = "https://acct/logs?sig=SECRET" }
    };

    [Fact]
    public void SettingsSurviveJsonRoundTrip()
    {
        var pair = new ReprotectAgentReplicationPairSettings { ProtectionPairContext = "ctx" };
        // The action's payload is itself JSON text, so it has to be deserialized in a second step
        // after the outer round trip.
        pair.RcmReplicationPairActions.Add(new RcmReplicationPairAction { DiskId = "d1", ActionType = "ReprotectDrainLogs", InputPayload = DrainSettings().JsonSerialize() });
        var settings = new ReprotectAgentSettings { SettingsSyncTrackingId = "t1" };
        settings.ReplicationSettings.Add("m1", pair);

        // true makes a failure throw instead of returning null, as the last test shows.
        var copy = RcmDataContractUtils.JsonDeserialize<ReprotectAgentSettings>(RcmDataContractUtils.JsonSerialize(settings), true);

        Assert.Equal("t1", copy.SettingsSyncTrackingId);
        Assert.True(copy.TryGetMsgContextForAssociatedSourceMachine("m1", out string context));
        Assert.Equal("ctx", context);
        var drain = copy.ReplicationSettings["m1"].RcmReplicationPairActions[0].InputPayload.JsonDeserialize<ReprotectAgentDrainLogSettings>(true);
        Assert.Equal("https://acct/logs?sig=SECRET", drain.TransportSettings.BlobContainerSasUri);
        Assert.Equal(132000000000000000, drain.SyncSessionStartTime);
    }

    [Fact]
    public void ToStringLeavesOutSasUri()
    {
        var settings = DrainSettings();

        string text = settings.ToString();

        Assert.DoesNotContain("SECRET", text);
        Assert.Contains("\"ContainerName\":\"logs\"", text);
        Assert.Contains("pair1", text);
        // ToString must leave the URI on the object itself untouched.
        Assert.Equal("https://acct/logs?sig=SECRET", settings.TransportSettings.BlobContainerSasUri);
    }

    [Fact]
    public void BadJsonGivesNullUnlessThrowOnError()
    {
        Assert.Null("not json".JsonDeserialize<ReprotectAgentDrainLogSettings>());
        Assert.ThrowsAny<JsonException>(() => "not json".JsonDeserialize<ReprotectAgentDrainLogSettings>(throwOnError: true));
    }
}
