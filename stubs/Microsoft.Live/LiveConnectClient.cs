// Stand-in for the Live SDK (assembly Microsoft.Live). Not the real library: a small client that
// makes real Live Connect API calls over HTTPS, so without a network a call fails with
// LiveConnectException.

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Live
{
    /// <summary>
    /// Reads the Live Connect REST API (version 5.0) for a signed-in session.
    /// </summary>
    public class LiveConnectClient
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly LiveConnectSession session;

        public LiveConnectClient(LiveConnectSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// GETs an API path such as "me/contacts". Any failure is thrown as LiveConnectException.
        /// </summary>
        public async Task<LiveOperationResult> GetAsync(string path)
        {
            string url = "https://apis.live.net/v5.0/" + path.TrimStart('/');
            url += (url.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(session.AccessToken);
            string body;
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(url).ConfigureAwait(false))
                {
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new LiveConnectException("The request for " + path + " failed with status " + (int)response.StatusCode + ": " + body);
                    }
                }
            }
            catch (HttpRequestException e)
            {
                throw new LiveConnectException("The request for " + path + " failed: " + e.Message, e);
            }
            catch (TaskCanceledException e)
            {
                throw new LiveConnectException("The request for " + path + " timed out.", e);
            }

            try
            {
                return new LiveOperationResult(JsonConvert.DeserializeObject<ExpandoObject>(body, new ExpandoObjectConverter()));
            }
            catch (JsonException e)
            {
                throw new LiveConnectException("The answer for " + path + " is not a JSON object.", e);
            }
        }
    }

    /// <summary>
    /// The answer of an API call.
    /// </summary>
    public class LiveOperationResult
    {
        internal LiveOperationResult(IDictionary<string, object> result)
        {
            Result = result;
        }

        /// <summary>
        /// The JSON answer as an ExpandoObject: objects are ExpandoObjects, arrays are lists, and
        /// values are strings, numbers, booleans or null.
        /// </summary>
        public IDictionary<string, object> Result { get; }
    }
}
