namespace ClientLibHelpers
{
    /// <summary>
    /// Web proxy that a channel's calls go through, e.g. "http://proxy:8080".
    /// </summary>
    public class Proxy
    {
        public Proxy(string address, bool bypassProxyOnLocal = true)
        {
            this.Address = address;
            this.BypassProxyOnLocal = bypassProxyOnLocal;
        }

        public string Address { get; }

        public bool BypassProxyOnLocal { get; }
    }
}
