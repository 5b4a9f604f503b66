// STAND-IN: a small replacement for the Yeepay YOP SDK (namespace SDK.yop.client), which can't
// be had here. It holds only the members NordaNex's PaymentService calls, written from those
// callers. It builds the request URL and the form body for real; it signs nothing.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SDK.yop.client
{
    /// <summary>One gateway request: the credentials, the merchant, the parameters in order.</summary>
    public class YopRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();
        private string _encoding = "UTF-8";

        public YopRequest(string appKey, string privateKey, string serverRoot, string yopPublicKey)
        {
            AppKey = appKey;
            PrivateKey = privateKey;
            ServerRoot = serverRoot;
            YopPublicKey = yopPublicKey;
        }

        public string AppKey { get; }
        public string PrivateKey { get; }
        public string ServerRoot { get; }
        public string YopPublicKey { get; }
        public string CustomerNo { get; private set; }
        public string AbsoluteURL { get; private set; }

        public void setCustomerNo(string customerNo) { CustomerNo = customerNo; }

        public void addParam(string name, string value) { _params.Add(new KeyValuePair<string, string>(name, value ?? "")); }

        public void setAbsoluteURL(string url) { AbsoluteURL = url; }

        /// <summary>The body's encoding; "" sends the values as they are, without form-encoding.</summary>
        public void encoding(string name) { _encoding = name ?? ""; }

        /// <summary>name=value pairs joined by &amp;, form-encoded unless encoding("") was set.</summary>
        public string toQueryString()
        {
            return string.Join("&", _params.Select(p => _encoding.Length == 0
                ? p.Key + "=" + p.Value
                : WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
        }
    }
}
