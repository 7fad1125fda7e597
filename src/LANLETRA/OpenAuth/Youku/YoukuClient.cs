using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace LANLETRA.OpenAuth.Youku
{
    /// <summary>
    /// Sends requests to the open-API router at baseUrl. The parameters arrive already signed, so
    /// they are only URL-encoded: as the query for GET, as a form body for POST. Both wait for the
    /// reply, since the callers read StatusCode and Content at once.
    /// </summary>
    public class YoukuClient
    {
        private HttpClient Client_ = new HttpClient();
        private string BaseUrl_;

        public YoukuClient(string clientId, string secret, string baseUrl, string accessToken)
        {
            // The caller signs with the client id, secret and access token itself.
            BaseUrl_ = baseUrl;
        }

        public HttpResponseMessage HttpGet(string request, Dictionary<string, object> @params)
        {
            string query = encodeParams(@params).ReadAsStringAsync().Result;
            return Client_.GetAsync(BaseUrl_ + request + "?" + query).Result;
        }

        public HttpResponseMessage HttpPost(string request, Dictionary<string, object> @params)
        {
            return Client_.PostAsync(BaseUrl_ + request, encodeParams(@params)).Result;
        }

        private FormUrlEncodedContent encodeParams(Dictionary<string, object> @params)
        {
            return new FormUrlEncodedContent(@params.Select(p => new KeyValuePair<string, string>(p.Key, p.Value?.ToString())));
        }
    }
}
