/*
 * Exercises the RCM client against the URL in args[0]. It registers a gateway, reads it back,
 * marks a job in progress, reads the job and unregisters the gateway. It then shows that building
 * a client without a container id throws.
 */
using ClientLibHelpers;
using LoggerInterface;
using RcmClientLib;
using RcmContract;
using System;

// Usage: GatewayExample.exe <RCM url>, e.g. http://127.0.0.1:18080/
public static class Program
{
    public static void Main(string[] args)
    {
        var aad = new AadConfiguration("https://login.example/tenant-1", "app-1", "0000", "https://rcm.example");
        var context = new ClientOperationContext { ActivityId = Guid.NewGuid().ToString(), ClientRequestId = "example" };
        // args[0] is read without a check, so running with no argument throws
        // IndexOutOfRangeException.
        var creds = new RcmCreds(args[0], aad, new DummyLogger(), "container-1", "resource-1", "westus");

        creds.RegisterGatewayService(new RegisterGatewayServiceInput { Id = "gateway-1" }, context);
        Console.WriteLine("Registered: " + creds.GetGatewayService("gateway-1", context).JsonSerialize());
        creds.UpdateJobStatus(new RcmJob { Id = "job-1", Status = RcmJobStatus.InProgress }, context);
        Console.WriteLine("Job: " + creds.GetJobDetails("job-1", "gateway-1", context));
        creds.UnregisterGatewayService("gateway-1", context);

        try
        {
            // Only ClientLibException is caught; any other failure ends the program.
            new RcmCreds(args[0], aad, new DummyLogger(), "", "resource-1", "westus");
        }
        catch (ClientLibException exception)
        {
            Console.WriteLine("Without a container id: " + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
