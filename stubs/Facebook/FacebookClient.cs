// Stand-in for the Facebook C# SDK (assembly Facebook). Not the real library: a small client that
// builds the real login address and makes real Graph API calls over HTTPS, so without a network the
// calls fail with HttpRequestException.

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Facebook
{
    /// <summary>
    /// Signs in with Facebook and reads the Graph API.
    /// </summary>
    public class FacebookClient
    {
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// The access token sent with Graph API requests, or null to send none.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// The login dialog address. parameters is a dictionary such as an ExpandoObject (for
        /// example client_id, redirect_uri, response_type, display); each entry with a value
        /// becomes one URL-encoded query parameter.
        /// </summary>
        public Uri GetLoginUrl(object parameters)
        {
            IDictionary<string, object> entries = (IDictionary<string, object>)parameters;
            StringBuilder query = new StringBuilder();
            foreach (KeyValuePair<string, object> entry in entries)
            {
                if (entry.Value == null)
                {
                    continue;
                }
                query.Append(query.Length == 0 ? "?" : "&");
                query.Append(Uri.EscapeDataString(entry.Key));
                query.Append('=');
                query.Append(Uri.EscapeDataString(Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            }
            return new Uri("https://www.facebook.com/dialog/oauth" + query);
        }

        /// <summary>
        /// GETs a Graph API path (for example "me") and returns the JSON answer as an
        /// ExpandoObject, so its fields can be read through dynamic.
        /// </summary>
        public async Task<object> GetTaskAsync(string path)
        {
            string url = "https://graph.facebook.com/" + path.TrimStart('/');
            if (AccessToken != null)
            {
                url += (url.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(AccessToken);
            }
            using (HttpResponseMessage response = await http.GetAsync(url).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<ExpandoObject>(json, new ExpandoObjectConverter());
            }
        }
    }
}
