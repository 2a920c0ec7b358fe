// Stand-in for Microsoft.ServiceBus: the process-wide connectivity setting that the agent's start sets.
namespace Microsoft.ServiceBus
{
    public enum ConnectivityMode { Tcp, Http, AutoDetect, Https }

    public static class ServiceBusEnvironment
    {
        public static ConnectivitySettings SystemConnectivity { get; } = new ConnectivitySettings();
    }

    public class ConnectivitySettings
    {
        public ConnectivityMode Mode { get; set; }
    }
}
