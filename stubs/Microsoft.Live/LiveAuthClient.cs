// Stand-in for the Live SDK (assembly Microsoft.Live). Not the real library: a small client that
// builds the real Microsoft account sign-in addresses and makes the real token request over HTTPS,
// so without a network the request fails with LiveAuthException.

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Live
{
    /// <summary>
    /// Signs a desktop app in with a Microsoft account through the OAuth 2.0 code flow.
    /// </summary>
    public class LiveAuthClient
    {
        private const string DesktopRedirectUrl = "https://login.live.com/oauth20_desktop.srf";
        private static readonly HttpClient http = new HttpClient();
        private readonly string clientId;

        public LiveAuthClient(string clientId)
        {
            this.clientId = clientId;
        }

        /// <summary>
        /// Prepares the client. The stand-in keeps no session between runs, so there is none to
        /// load and the task is already complete.
        /// </summary>
        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The sign-in page address asking for the given scopes; after sign-in the browser is sent
        /// to the desktop redirect page with the authorization code.
        /// </summary>
        public string GetLoginUrl(IEnumerable<string> scopes)
        {
            return "https://login.live.com/oauth20_authorize.srf"
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopes))
                + "&response_type=code"
                + "&redirect_uri=" + Uri.EscapeDataString(DesktopRedirectUrl);
        }

        /// <summary>
        /// The sign-out page address.
        /// </summary>
        public string GetLogoutUrl()
        {
            return "https://login.live.com/oauth20_logout.srf"
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(DesktopRedirectUrl);
        }

        /// <summary>
        /// Trades the authorization code from the redirect page for an access token. Any failure
        /// is thrown as LiveAuthException.
        /// </summary>
        public async Task<LiveConnectSession> ExchangeAuthCodeAsync(string authorizationCode)
        {
            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "redirect_uri", DesktopRedirectUrl },
                { "code", authorizationCode },
                { "grant_type", "authorization_code" }
            });
            string body;
            int status;
            try
            {
                using (HttpResponseMessage response = await http.PostAsync("https://login.live.com/oauth20_token.srf", form).ConfigureAwait(false))
                {
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    status = (int)response.StatusCode;
                }
            }
            catch (HttpRequestException e)
            {
                throw new LiveAuthException("The token request failed: " + e.Message, e);
            }
            catch (TaskCanceledException e)
            {
                throw new LiveAuthException("The token request timed out.", e);
            }
            finally
            {
                form.Dispose();
            }

            JObject answer;
            try
            {
                answer = JObject.Parse(body);
            }
            catch (JsonException e)
            {
                throw new LiveAuthException("The token answer (status " + status + ") is not JSON.", e);
            }
            string accessToken = (string)answer["access_token"];
            if (status < 200 || status >= 300 || string.IsNullOrEmpty(accessToken))
            {
                string error = (string)answer["error_description"] ?? (string)answer["error"] ?? "no access token in the answer";
                throw new LiveAuthException("Sign-in failed: " + error);
            }
            return new LiveConnectSession(accessToken);
        }
    }

    /// <summary>
    /// A signed-in session.
    /// </summary>
    public class LiveConnectSession
    {
        internal LiveConnectSession(string accessToken)
        {
            AccessToken = accessToken;
        }

        /// <summary>
        /// The token that authorizes Live Connect API calls.
        /// </summary>
        public string AccessToken { get; }
    }
}
