// STAND-IN for the Yeepay YOP SDK's client (see YopRequest.cs). PaymentService reaches these two
// private methods by reflection, by these names and parameter lists.
using System.Collections;

namespace SDK.yop.client
{
    public static class YopRsaClient
    {
        /// <summary>The absolute URL of an API path: the request's server root followed by the path.</summary>
        private static string richRequest(string methodOrUri, YopRequest request)
        {
            return request.ServerRoot.TrimEnd('/') + "/" + methodOrUri.TrimStart('/');
        }

        /// <summary>
        /// The request headers. The stand-in signs nothing: it has no signature algorithm, so it
        /// sends no Authorization header, only the app key and the merchant.
        /// </summary>
        private static Hashtable SignRsaParameter(string methodOrUri, YopRequest request, string method)
        {
            var headers = new Hashtable();
            headers["x-yop-appkey"] = request.AppKey;
            if (!string.IsNullOrEmpty(request.CustomerNo)) headers["x-yop-customerid"] = request.CustomerNo;
            return headers;
        }
    }
}
