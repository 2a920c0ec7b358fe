// Stand-in for Microsoft.Rest (+ .Azure), the REST runtime under the key-vault client: the response wrapper of its errors and the page of a listing.
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Rest
{
    public class HttpResponseMessageWrapper
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Content { get; set; }
    }
}

namespace Microsoft.Rest.Azure
{
    public interface IPage<T> : IEnumerable<T>
    {
        string NextPageLink { get; }
    }
}
