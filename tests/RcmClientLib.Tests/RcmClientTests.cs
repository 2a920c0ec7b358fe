using ClientLibHelpers;
using LoggerInterface;
using RcmClientLib;
using RcmContract;
using RcmServer;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Xunit;

public class RcmClientTests : IDisposable
{
    private static readonly AadConfiguration Aad = new AadConfiguration("https://login.test/tenant", "app-1", "00", "https://rcm.test");
    private static readonly ClientOperationContext Context = new ClientOperationContext { ActivityId = "act-1", ClientRequestId = "req-1" };
    private readonly string url;
    private readonly RcmStandIn server;

    public RcmClientTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        // Single quotes are turned into double quotes; the data gives machine m1 with empty
        // replication settings, which GetReprotectAgentSettings later returns.
        File.WriteAllText(Path.Combine(folder, "data.json"),
            "{'ReprotectAgentSettings':{'SourceMachineIds':['m1'],'ReplicationSettings':{'m1':{}}}}".Replace('\'', '"'));
        this.url = FreeUrl();
        this.server = RcmStandIn.Start(new Uri(this.url).Port, Path.Combine(folder, "data.json"), Path.Combine(folder, "out"));
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read and then released so the
    /// server or listener can take it.
    /// </summary>
    private static string FreeUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    public void Dispose() => this.server.Stop();

    /// <summary>
    /// Agent credentials pass null for the two ids that gateway credentials fill in.
    /// </summary>
    private RcmCreds AgentCreds() => new RcmCreds(this.url, Aad, new DummyLogger(), null, null);

    private RcmCreds GatewayCreds(string containerId = "container-1") =>
        new RcmCreds(this.url, Aad, new DummyLogger(), containerId, "resource-1", "westus");

    [Fact]
    public void AgentRegistersOnceAndGetsSettings()
    {
        var creds = this.AgentCreds();
        creds.RegisterReprotectAgent(new RegisterReprotectAgentInput { Id = "agent-1" }, Context);

        var again = Assert.Throws<RcmException>(
            () => creds.RegisterReprotectAgent(new RegisterReprotectAgentInput { Id = "agent-1" }, Context));
        Assert.Equal("ApplianceComponentAlreadyRegistered", again.ErrorCode);
        Assert.Equal(HttpStatusCode.Conflict, again.HttpStatusCode);

        var settings = creds.GetReprotectAgentSettings(new GetReprotectAgentSettingsInput(), Context);
        // The key m1 comes from the data file written in the constructor.
        Assert.Equal(new[] { "m1" }, settings.ReplicationSettings.Keys);
    }

    [Fact]
    public void GatewayRegistersAndKeepsJobStatus()
    {
        var creds = this.GatewayCreds();
        creds.RegisterGatewayService(new RegisterGatewayServiceInput { Id = "gw-1" }, Context);
        // The job status is sent with gateway credentials and read back by job id below.
        creds.UpdateJobStatus(new RcmJob { Id = "job-1", Status = RcmJobStatus.Finished }, Context);

        Assert.Equal("gw-1", creds.GetGatewayService("gw-1", Context).Id);
        Assert.Equal(RcmJobStatus.Finished, creds.GetJobDetails("job-1", "consumer-1", Context).Status);
    }

    [Fact]
    public void AddCustomHeadersKeepsCallerHeadersAndAddsIdsOfServiceCredsOnly()
    {
        // MessageVersion.None gives a plain message with no SOAP envelope; the HTTP request
        // property with a container id already set checks that AddCustomHeaders keeps caller
        // headers.
        var gateway = Message.CreateMessage(MessageVersion.None, "a");
        var preset = new HttpRequestMessageProperty();
        preset.Headers["x-ms-container-id"] = "caller";
        gateway.Properties[HttpRequestMessageProperty.Name] = preset;
        this.GatewayCreds().AddCustomHeaders(gateway);
        var agent = Message.CreateMessage(MessageVersion.None, "a");
        this.AgentCreds().AddCustomHeaders(agent);

        // The gateway message keeps the caller's container id, while the agent message gets a
        // different auth type and no resource id.
        var sent = ((HttpRequestMessageProperty)gateway.Properties[HttpRequestMessageProperty.Name]).Headers;
        Assert.Equal("caller", sent["x-ms-container-id"]);
        Assert.Equal("resource-1", sent["x-ms-resource-id"]);
        Assert.Equal("InterServiceAad", sent["x-ms-authtype"]);
        Assert.StartsWith("Bearer ", sent["Authorization"]);
        sent = ((HttpRequestMessageProperty)agent.Properties[HttpRequestMessageProperty.Name]).Headers;
        Assert.Equal("AadOAuth2", sent["x-ms-authtype"]);
        Assert.Null(sent["x-ms-resource-id"]);
    }

    [Fact]
    public void ServerErrorStatusWithRcmErrorBodyFailsTheCallWithoutRetry()
    {
        // A bare HttpListener stands in for RCM so that every request gets the same 503 answer and
        // the number of calls can be counted.
        var listener = new HttpListener();
        string busyUrl = FreeUrl();
        listener.Prefixes.Add(busyUrl);
        listener.Start();
        int calls = 0;
        // Answer serves one request and then re-arms the listener, so a retry would also be
        // answered and counted.
        listener.BeginGetContext(Answer, null);
        void Answer(IAsyncResult result)
        {
            var context = listener.EndGetContext(result);
            calls++;
            var body = System.Text.Encoding.UTF8.GetBytes("{\"ErrorCode\":\"ServiceBusy\",\"Message\":\"busy\",\"IsRetryableError\":false}");
            context.Response.StatusCode = 503;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
            listener.BeginGetContext(Answer, null);
        }

        // The retry policy has zero delay, so any retry would reach the listener at once; calls
        // staying at 1 shows that the error body's non-retryable flag wins over the 5xx status.
        var creds = new RcmCreds(busyUrl, Aad, new DummyLogger(), null, null, new RetryPolicy(2, TimeSpan.Zero));
        var error = Assert.Throws<RcmException>(
            () => creds.RegisterReprotectAgent(new RegisterReprotectAgentInput { Id = "agent-1" }, Context));
        listener.Close();

        Assert.Equal("ServiceBusy", error.ErrorCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.HttpStatusCode);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void RetryableClientErrorsAreTheServiceMarkedOnesAndTransportFailures()
    {
        // The exception is marked not retryable but wraps a TimeoutException; the false result
        // shows that the service's flag wins over the inner transport exception.
        var notRetryable = new ClientLibException("m", "c", null, null, null, HttpStatusCode.Conflict, false, new TimeoutException());
        Assert.False(new Exception("wrap", notRetryable).IsRetryableClientException());
        // A timeout inside a plain wrapper counts as retryable, so the check looks through the
        // outer exception.
        Assert.True(new Exception("wrap", new TimeoutException()).IsRetryableClientException());
        // A SOAP fault is an answer from the service and is not retried, whereas an unreachable
        // endpoint is.
        Assert.False(new FaultException("f").IsRetryableClientException());
        Assert.True(new EndpointNotFoundException("down").IsRetryableClientException());
    }
}
