using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RcmServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the agent's data, the service manager stand-in and the disk images at a fresh folder,
/// before the agent's singletons are first touched; starts the RCM stand-in on a free port.
/// </summary>
public static class AgentTestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));

    static AgentTestEnvironment()
    {
        Environment.SetEnvironmentVariable("RCM_REPROTECT_AGENT_DATA", Path.Combine(Root, "agent"));
        Environment.SetEnvironmentVariable("SERVICE_MANAGER_STATE_DIR", Path.Combine(Root, "services"));
        Environment.SetEnvironmentVariable("STORAGE_STUB_ROOT", Path.Combine(Root, "storage"));
        Environment.SetEnvironmentVariable("DISK_IMAGES_DIR", Path.Combine(Root, "disks"));
    }

    public static string AgentData => Path.Combine(Root, "agent");

    public static string RcmOut => Path.Combine(Root, "rcm");

    public static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    /// <summary>
    /// Starts the RCM stand-in with an empty out folder.
    /// </summary>
    public static (RcmStandIn Server, string Url) StartRcm(string dataFile)
    {
        if (Directory.Exists(RcmOut))
        {
            Directory.Delete(RcmOut, true);
        }

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (RcmStandIn.Start(port, dataFile, RcmOut), $"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Runs Program.Main and returns its exit code and what it wrote to stderr.
    /// </summary>
    public static (int ExitCode, string Error) Run(params string[] args)
    {
        var error = new StringWriter();
        TextWriter original = Console.Error;
        Console.SetError(error);
        try
        {
            return (RcmReprotectAgent.Main.Program.Main(args), error.ToString());
        }
        finally
        {
            Console.SetError(original);
        }
    }
}
