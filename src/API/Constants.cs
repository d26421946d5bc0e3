/*
 * Keeps the logged-in user's account settings in step with a remote REST service, reading and
 * writing the shared AppInfo.Instance through the APIBase request helpers. Fetch downloads the
 * user record and copies its fields into AppInfo, with the static isSetting flag raised so that an
 * Update call during the copy returns true without sending anything. Update sends chosen profile
 * fields back by PATCH and raises OnConstantsChanged, and ChangePassword sends the password pair
 * the same way and raises OnPasswordChanged. SetVoicemail turns voicemail off, selects the default
 * greeting, or uploads a custom WAV greeting in a multipart body built by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;

namespace RalriRix.API
{
    class Constants : APIBase
    {
        /// <summary>
        /// Shared by every caller because it is static; true only between the start and end of
        /// Fetch's copy into AppInfo, and Update reads it to skip its request.
        /// </summary>
        private static bool isSetting = false;

        /// <summary>
        /// Get latest constants
        /// </summary>
        /// <returns></returns>
        public async static Task Fetch()
        {
            // Without a session the call fails before any request, with ArgumentException rather
            // than an HTTP error.
            if (AppInfo.Instance.SessionID == null)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username);
            HttpResponseMessage response = await GET(url, null, false);
            string responseString = await response.Content.ReadAsStringAsync();
            // Parsed as dynamic, so a property missing from the JSON reads as null, and reading a
            // member of that null throws at run time.
            dynamic parsedResponse = JsonConvert.DeserializeObject(responseString);
            isSetting = true; //prevent update from updating
            try
            {
                AppInfo.Instance.Email = parsedResponse.email;
                AppInfo.Instance.Credits = parsedResponse.credits;
                // The service sends voicemail as a string holding an integer; a non-numeric value
                // throws FormatException here.
                AppInfo.Instance.Voicemail = (VoicemailType)int.Parse((string)parsedResponse.voicemail);
                AppInfo.Instance.FirstName = parsedResponse.first_name;
                AppInfo.Instance.LastName = parsedResponse.last_name;
                AppInfo.Instance.Signature = parsedResponse.signature;
                // The phone and SIP fields are optional: if any read here throws, for example a
                // missing "sip" object, PhoneNumber is reset to null and Fetch carries on. Fields
                // assigned before the failing read keep their new values.
                try
                {
                    AppInfo.Instance.PhoneNumber = parsedResponse.phone_number;
                    AppInfo.Instance.SIPHost = parsedResponse.sip_IP;
                    AppInfo.Instance.SIPProxy = parsedResponse.sip.proxy;

                    AppInfo.Instance.SIPUsername = parsedResponse.sip_username;
                    AppInfo.Instance.SIPPassword = parsedResponse.sip_password;
                    // Example: contact name N, sip username u and sip host h give "N" <sip:u@h>,
                    // with the name in double quotes.
                    AppInfo.Instance.SIPAccountURL = "\""
                        + AppInfo.Instance.SelfContact.Name
                        + "\" <sip:"
                        + parsedResponse.sip.username
                        + "@"
                        + parsedResponse.sip.host
                        + ">";
                }
                catch (Exception)
                {
                    AppInfo.Instance.PhoneNumber = null;
                }
            }
            finally
            {
                // Cleared after all assignments, and also when one of them throws, so Save below
                // and every later Update run with updates re-enabled.
                isSetting = false; //free!
            }
            // Reached only when the outer try finished; an exception from the outer assignments
            // leaves Fetch after isSetting is cleared, skipping Save and updateAccountReady.
            AppInfo.Instance.Save();
            AppInfo.Instance.updateAccountReady();
        }

        #region Update

        /// <summary>
        /// Each value is a distinct bit so they combine with |; for example Email | Signature is 9
        /// and makes Update send only the email and signature keys.
        /// </summary>
        [Flags]
        public enum UpdatedValues
        {
            Email = 1, FirstName = 2, LastName = 4, Signature = 8
        }

        /// <summary>
        /// Receives the same flags that were sent, so a handler can refresh only the changed
        /// fields.
        /// </summary>
        public delegate void ConstantsChangedHandler(UpdatedValues updatedValues, EventArgs args);
        public static event ConstantsChangedHandler OnConstantsChanged;

        /// <summary>
        /// Update Constants data structure with changes to name, e-mail, and signature
        /// </summary>
        /// <returns>Promise</returns>
        public async Task<bool> Update()
        {
            return await Update(UpdatedValues.Email | UpdatedValues.FirstName | UpdatedValues.LastName | UpdatedValues.Signature);
        }

        /// <summary>
        /// Update Constants data structure
        /// </summary>
        /// <param name="updatedValues"></param>
        /// <returns></returns>
        public async static Task<bool> Update(UpdatedValues updatedValues)
        {
            // Returns true while Fetch is copying server values, so values just loaded are not
            // written straight back.
            if (isSetting)
                return true;

            if (AppInfo.Instance.SessionID == null)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username);

            // Only flagged fields become keys, taken from AppInfo's current values; with no flags
            // set the body is an empty JSON object.
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (updatedValues.HasFlag(UpdatedValues.Email))
                dictionary["email"] = AppInfo.Instance.Email;
            if (updatedValues.HasFlag(UpdatedValues.FirstName))
                dictionary["first_name"] = AppInfo.Instance.FirstName;
            if (updatedValues.HasFlag(UpdatedValues.LastName))
                dictionary["last_name"] = AppInfo.Instance.LastName;
            if (updatedValues.HasFlag(UpdatedValues.Signature))
                dictionary["signature"] = AppInfo.Instance.Signature;

            string data = JsonConvert.SerializeObject(dictionary);

            HttpResponseMessage response = await PATCH(url, null, data, true);
            // On 401 with error_code AUTHENTICATION_FAILED the session is cleared, so later calls
            // fail the login check; EnsureSuccessStatusCode below still throws for the 401.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                string content = await response.Content.ReadAsStringAsync();
                dynamic dynamicParse = JsonConvert.DeserializeObject(content);
                if (dynamicParse.error_code == "AUTHENTICATION_FAILED")
                    AppInfo.Instance.SessionID = null;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                return false;
            response.EnsureSuccessStatusCode();

            // Raised only after a success status.
            OnConstantsChanged?.Invoke(updatedValues, new EventArgs());
            return true;
        }
        #endregion

        #region Password
        public delegate void PasswordChangedHandler(EventArgs args);
        public static event PasswordChangedHandler OnPasswordChanged;

        /// <summary>
        /// Change the password
        /// </summary>
        public async static Task<bool> ChangePassword(string oldPassword, string newPassword)
        {
            if (AppInfo.Instance.SessionID == null)
            {
                throw new ArgumentException("Error: Not logged in");
            }

            string url = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username);

            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary["password"] = newPassword;
            dictionary["old_password"] = oldPassword;

            string data = JsonConvert.SerializeObject(dictionary);

            // Same status handling as Update: 401 may clear the session and then throws, 400
            // returns false, and OnPasswordChanged fires only on success.
            HttpResponseMessage response = await PATCH(url, null, data, false);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) // WRONG PASSWORD
            {
                string content = await response.Content.ReadAsStringAsync();
                dynamic dynamicParse = JsonConvert.DeserializeObject(content);
                if (dynamicParse.error_code == "AUTHENTICATION_FAILED")
                    AppInfo.Instance.SessionID = null;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest) // BAD PASSWORDS
                return false;
            response.EnsureSuccessStatusCode();

            OnPasswordChanged?.Invoke(new EventArgs());
            return true;
        }
        #endregion

        /// <summary>
        /// Set the voicemail type & voicemail greeting message.
        /// </summary>
        /// <param name="type">Voicemail type</param>
        /// <param name="voicemailWAVBinary">Binary data in a WAV file.</param>
        public async static Task SetVoicemail(VoicemailType type, byte[] voicemailWAVBinary = null)
        {
            HttpResponseMessage response = null;
            // Each branch assigns response, and the final else throws before any request for any
            // other type.
            if (type == VoicemailType.VOICEMAIL_TYPE_OFF)
            {
                // Turning voicemail off deletes the voicemail resource with an empty body.
                response = await DELETE($"users/{WebUtility.UrlEncode(AppInfo.Instance.Username)}/phone/voice/voicemail", null, "", false);
            }
            else if (type == VoicemailType.VOICEMAIL_TYPE_ON_DEFAULT)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                // The type goes to the service as its integer value, the same form Fetch parses
                // back.
                dictionary["voicemail_type"] = (int)VoicemailType.VOICEMAIL_TYPE_ON_DEFAULT;
                string data = JsonConvert.SerializeObject(dictionary);
                response = await PUT($"users/{WebUtility.UrlEncode(AppInfo.Instance.Username)}/phone/voice/voicemail", null, data, false);
            }
            else if (type == VoicemailType.VOICEMAIL_TYPE_ON_CUSTOM)
            {
                // Only the custom type needs audio; a null array is rejected before anything is
                // built or sent.
                if (voicemailWAVBinary == null) throw new ArgumentException("Voicemail audio data not available.");

                Dictionary<string, object> dictionary = new Dictionary<string, object>();
                dictionary["voicemail_type"] = (int)VoicemailType.VOICEMAIL_TYPE_ON_CUSTOM;
                string data = JsonConvert.SerializeObject(dictionary);

                // The body is laid out as: opening boundary, a "json" part holding the type, a
                // boundary, an "upload" part holding the raw WAV bytes, then the closing boundary
                // ending in "--".
                String boundary = "OzdXgyWTpdjLPdkd";
                byte[] header = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                byte[] footer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] part1 = Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"json\"\r\n\r\n" + data);
                byte[] part3 = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                byte[] part2Header = Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"upload\"; filename=\"file\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                var body = new MemoryStream();
                body.Write(header, 0, header.Length);
                body.Write(part1, 0, part1.Length);
                body.Write(footer, 0, footer.Length);
                body.Write(part2Header, 0, part2Header.Length);
                body.Write(voicemailWAVBinary, 0, voicemailWAVBinary.Length);
                body.Write(part3, 0, part3.Length);
                // The bytes are copied out before the stream is closed, so the closed stream is
                // not needed afterwards.
                byte[] content = body.ToArray();
                body.Close();

                // This branch builds its own request from GetClient instead of the PUT helper, so
                // it can send binary content; BuildURL still receives the JSON text along with the
                // path.
                HttpClient client = GetClient();
                client.BaseAddress = new Uri(AppInfo.Instance.BaseURL);
                String myURL = "users/" + WebUtility.UrlEncode(AppInfo.Instance.Username) + "/phone/voice/voicemail";
                var myParams = new Dictionary<String, String>();

                var req = new HttpRequestMessage(HttpMethod.Put, BuildURL("PUT", myURL, myParams, data));
                req.Content = new ByteArrayContent(content);
                req.Content.Headers.Remove("Content-Type");
                // The default Content-Type is removed and replaced with multipart/form-data naming
                // the same boundary written into the body, which lets the server split the parts.
                req.Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data;charset=utf-8;boundary=" + boundary);
                // The body is sent at once instead of waiting for a 100-Continue reply.
                req.Headers.ExpectContinue = false;

                response = await client.SendAsync(req, HttpCompletionOption.ResponseContentRead);
            }
            else
            {
                throw new ArgumentException("Unknown voicemail type: " + $"{type}");
            }
            // AppInfo's voicemail type changes only after a success status; any failure throws
            // here and leaves it unchanged.
            response.EnsureSuccessStatusCode();
            AppInfo.Instance.Voicemail = type;
        }
    }
}
