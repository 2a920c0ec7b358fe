using System.Collections.Generic;

namespace ClientLibHelpers
{
    /// <summary>
    /// Per-call ids and extra headers; InvokeService sends them as HTTP headers of the request.
    /// </summary>
    public class ClientOperationContext
    {
        public string ActivityId { get; set; }

        public string ClientRequestId { get; set; }

        public Dictionary<string, string> UserHeaders { get; set; }
    }
}
