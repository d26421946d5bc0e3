/*
 * Sends signed HTTP requests for subclasses to the service at AppInfo.Instance.BaseURL, with one
 * static helper per verb. Each helper builds a fresh HttpClient with GetClient, builds a signed
 * URL with BuildURL and awaits the call. A network failure raises OnConnectionError and is
 * rethrown, and a 401 reply raises OnUnauthorized. Reconnect drains the shared static RequestQueue
 * by replaying each stored request in order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RalriRix.API {
	/// <summary>
	/// The helpers are protected static, and the events and queue are static, so all of them are
	/// shared by every subclass.
	/// </summary>
	internal class APIBase {

		public delegate void ConnectionError();
		/// <summary>
		/// Raised by every verb helper when HttpClient throws HttpRequestException, just before
		/// that exception is rethrown to the caller.
		/// </summary>
		public static event ConnectionError OnConnectionError;

		public delegate void Unauthorized();
		/// <summary>
		/// Raised on a 401 reply. GET and the byte POST then still throw from
		/// EnsureSuccessStatusCode, while the other helpers return the 401 response.
		/// </summary>
		public static event Unauthorized OnUnauthorized;

		/// <summary>
		/// Holds deferred request factories. Reconnect invokes them first in, first out.
		/// </summary>
		static Queue<Func<Task<HttpResponseMessage>>> RequestQueue = new Queue<Func<Task<HttpResponseMessage>>>();

		protected static async Task<HttpResponseMessage> GET(string resource, Dictionary<string, string> parameters = null, bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;

			try {
				// The URL is signed with an empty body because a GET sends no content.
				response = await client.GetAsync(BuildURL("GET", resource, parameters, ""));
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}
			
			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}

			// Turns any non-2xx status, 401 included, into an HttpRequestException. That exception
			// is thrown outside the try, so OnConnectionError does not fire for it.
			response.EnsureSuccessStatusCode();

			return response;
		}

		protected static async Task<HttpResponseMessage> POST(string resource, Dictionary<string, string> parameters = null, string body = "", bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;
			
			try {
				// The same body string is both signed and sent, so the server can check the
				// signature against the content it receives.
				response = await client.PostAsync(BuildURL("POST", resource, parameters, body), new StringContent(body, Encoding.UTF8, "application/json"));
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}
			
			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}

			// Non-success statuses are returned rather than thrown, so callers must check
			// StatusCode.
			return response;
		}

		protected static async Task<HttpResponseMessage> POST(string resource, Dictionary<string, string> parameters, string bodyJSON, byte[] body, bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;

			try {
				// The signature covers bodyJSON, not the raw bytes that are actually sent.
				response = await client.PostAsync(BuildURL("POST", resource, parameters, bodyJSON), new ByteArrayContent(body));
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}

			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}
			
			response.EnsureSuccessStatusCode();

			return response;
		}

		protected static async Task<HttpResponseMessage> PATCH(string resource, Dictionary<string, string> parameters = null, string body = "", bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;

			// PATCH goes through SendAsync with a request message built by hand.
			var request = new HttpRequestMessage(new HttpMethod("PATCH"), BuildURL("PATCH", resource, parameters, body));
				
			request.Content = new StringContent(body, Encoding.UTF8, "application/json");

			try {
				response = await client.SendAsync(request);
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}

			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}
			
			return response;
		}

		protected static async Task<HttpResponseMessage> PUT(string resource, Dictionary<string, string> parameters = null, string body = "", bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;
			
			try {
				response = await client.PutAsync(BuildURL("PUT", resource, parameters, body), new StringContent(body, Encoding.UTF8, "application/json"));
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}

			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}

			return response;
		}

		protected static async Task<HttpResponseMessage> DELETE(string resource, Dictionary<string, string> parameters = null, string body = "", bool queueOnFail = false) {

			var client = GetClient();
			HttpResponseMessage response = null;

			try {
				// The body goes only into the signature, because DeleteAsync sends no content.
				response = await client.DeleteAsync(BuildURL("DELETE", resource, parameters, body));
			} catch (HttpRequestException) {
				OnConnectionError();
				throw;
			}

			if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
				OnUnauthorized();
			}
			
			return response;
		}
		
		protected static HttpClient GetClient() {

			// A new client is made for each call. BuildURL returns an absolute URL, which takes
			// precedence over BaseAddress.
			HttpClient httpClient = new HttpClient();
			httpClient.BaseAddress = new System.Uri(AppInfo.Instance.BaseURL);
			
			httpClient.DefaultRequestHeaders.Accept.Clear();
			httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

			httpClient.DefaultRequestHeaders.UserAgent.Clear();
			// The agent string carries the assembly version, then the OS version and the culture's
			// English name in parentheses.
			httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("RalriRix/" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (" + System.Environment.OSVersion.ToString() + "; " + CultureInfo.CurrentCulture.EnglishName + ")");

			return httpClient;
		}

		protected static string BuildURL(string method, string resource, Dictionary<string, string> parameters, string body) {

			// client_type always comes first, and client_id follows only when a session ID is set.
			string qsParams = "?client_type=" + AppInfo.Instance.ClientType;

			if (AppInfo.Instance.SessionID != null)
				qsParams += "&client_id=" + AppInfo.Instance.SessionID;

			if (parameters != null) {
				foreach (KeyValuePair<string, string> kv in parameters) {
					// Keys and values are URL-encoded before signing, so the signature covers the
					// encoded form. Pairs follow the dictionary's enumeration order.
					qsParams += "&" + System.Net.WebUtility.UrlEncode(kv.Key) + "=" + System.Net.WebUtility.UrlEncode(kv.Value);
				}
			}

			// The signed input is the secret, verb, resource path, full query string starting with
			// '?', and body, joined without separators.
			string strSig = AppInfo.Instance.ClientSecret + method + resource + qsParams + body;
			MD5 md5Hash = MD5.Create();
			byte[] hash = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(strSig));
			string signature = "";

			// Each of MD5's 16 bytes becomes two lowercase hex digits (for example, 10 gives
			// "0a"), giving a 32-character signature.
			for (var i = 0; i < hash.Length; i++) {
				signature += hash[i].ToString("x2");
			}

			// The signature is appended last, so it is not part of the string it signs.
			string uri = AppInfo.Instance.BaseURL + resource + qsParams + "&signature=" + signature;

			return uri;
		}

		public async Task Reconnect() {
			// Each request is awaited before the next is dequeued, so replays run one at a time.
			// An exception stops the loop and leaves the remaining requests queued.
			while (RequestQueue.Count > 0) {
				await RequestQueue.Dequeue().Invoke();
			}
		}
	}
}
